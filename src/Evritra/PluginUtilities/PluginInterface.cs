namespace Evritra.PluginUtilities
{
    /// <summary>
    /// Numeric levels passed to LogMessage; 4 is Debug.
    /// </summary>
    public enum LogSeverity
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    };
    public interface IPluginV1
    {
        void Init();
        string OnNotification(string command, string data);
        void Stop();
    }
}
