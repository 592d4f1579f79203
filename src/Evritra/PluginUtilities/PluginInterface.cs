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

    /// <summary>
    /// Handed to a plugin by its host so that the plugin can call back into it; the host implements it.
    /// </summary>
    public abstract class PluginHostInvokerV1
    {
        /// <summary>
        /// Passes a message to the host's log at one of the LogSeverity levels.
        /// </summary>
        public abstract void LogMessage(int level, string message);
    }
}
