namespace PluginUtilities
{
    /// <summary>
    /// A scheduled action as a plugin receives it; a task created for it keeps its Json.NET
    /// serialization as the task description.
    /// </summary>
    public class Trigger
    {
        public TriggerAction TriggerAction;
    }

    public class TriggerAction
    {
        public CmdParam CmdParam;
    }

    public class CmdParam
    {
        public Data Data;
    }

    public class Data
    {
        /// <summary>
        /// Identifies the message; TaskAlreadyExists(Trigger) matches tasks on it.
        /// </summary>
        public string MessageId;
    }
}
