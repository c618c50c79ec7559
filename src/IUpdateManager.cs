using System.Collections.Generic;

namespace DZRUpdater
{
    /// <summary>
    /// What the main window asks of the update manager: the adapter, detection, the firmware file
    /// and the update.
    /// </summary>
    public interface IUpdateManager
    {
        bool SetFilePath(string path);
        bool CanUpdate();
        IEnumerable<KeyValuePair<string, string>> GetModelVersion();
        void SetNetworkInterfaceName(string name);
        void StartDetectDevice();
        void StartDetectRecoveryDevice();
        void StartUpdate(bool recovery);
        bool IsUpdating();
        bool HasRebootDevice();
        bool HasError();
    }
}
