namespace DZRUpdater
{
    /// <summary>
    /// What the update manager reports to the main window. The calls may come from other threads.
    /// </summary>
    public interface IForm
    {
        void AppendDevice(DeviceInfo info);
        void StatusChanged(DeviceInfo info);
        void UpdateFinished();
    }
}
