/*
 * Holds one device's identity and update progress as settable string properties plus two status
 * values. DeviceStatus tracks the overall update state, and CommandStatus tracks a single
 * command's outcome. The static ToString turns a DeviceStatus into short display text.
 */
namespace DZRUpdater
{
    public class DeviceInfo
    {
        public enum CommandStatus
        {
            None,
            Error_Timeout,
            Error_Command,
            Completed
        }
        public enum DeviceStatus
        {
            None,
            Skip,
            Updating,
            Error_Timeout,
            Error_Command,
            Completed
        }
        /// <summary>
        /// Maps each DeviceStatus to its display text; None maps to an empty string, so a device
        /// with no state shows blank text.
        /// </summary>
        public static string ToString(DeviceStatus status)
        {
            string res = "";
            switch (status) {
            case DeviceStatus.None:
                res = ""; break;
            case DeviceStatus.Skip:
                res = "Skip"; break;
            case DeviceStatus.Updating:
                res = "Updating..."; break;
            case DeviceStatus.Error_Timeout:
                res = "Error(Timeout)"; break;
            case DeviceStatus.Error_Command:
                res = "Error(Command)"; break;
            case DeviceStatus.Completed:
                res = "Completed"; break;
            }
            return res;
        }
        /// <summary>
        /// Both statuses start at None because it is each enum's first value, so no explicit
        /// initializer is needed.
        /// </summary>
        public DeviceStatus Status { get; set; }
        public CommandStatus CmdStatus { get; set; }

        /// <summary>
        /// String properties start empty rather than null, so callers can read them before any
        /// device data is filled in.
        /// </summary>
        public string MakerName { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public string ID { get; set; } = "";
        public string Label { get; set; } = "";
        public string FirmVer { get; set; } = "";
    }
}
