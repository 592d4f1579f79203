/*
 * Creates, finds, runs, disables and deletes Windows Task Scheduler tasks in one folder named by a
 * backslash-separated path. It also keeps run state in the registry so that missed runs can be
 * detected. CreateTask builds a TaskDefinition in steps (principal, settings, time trigger, exec
 * action) and registers it in that folder, creating any missing folders. Some lookups find a task
 * by its name and others by its registration description, which holds either a plain message id or
 * a JSON-serialized trigger, depending on the method. The registry methods share a NextRunTime
 * string value: RecordTaskNextRunTime writes it, IsActionMissed compares it with the clock, and
 * HasTaskAlreadyRun looks for the DateTime.MaxValue marker.
 */
using Evritra.PluginUtilities;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PluginUtilities
{
    /// <summary>
    /// Struct to hold information about task properties for scheduling
    /// </summary>
    public struct TaskParams
    {
        /// <summary>
        /// Becomes the registered task's name, which RunTask, DisableTask and RecordTaskNextRunTime
        /// later use to find the task.
        /// </summary>
        public string TaskName;
        /// <summary>
        /// Stored as the registration description; DeleteTask and TaskAlreadyExists match tasks
        /// against this text, not against the name.
        /// </summary>
        public string TaskDescription;
        public string ExecutablePath;
        /// <summary>
        /// Only the first two space-separated tokens are used, each quoted by SetAction; fewer than
        /// two tokens makes SetAction throw.
        /// </summary>
        public string ExeArgs;
        /// <summary>
        /// Only the exact text "SYSTEM" changes the principal; any other value leaves the task's
        /// default principal.
        /// </summary>
        public string Elevation;
        public DateTime StartTime;
        /// <summary>
        /// Used twice: added to StartTime to get the first run, and reused as the repetition
        /// interval.
        /// </summary>
        public TimeSpan Delay;
        public TimeSpan RandomDelay;
        /// <summary>
        /// 1 to 3999 gives a bounded repetition, 4000 or more gives a zero duration, and zero or
        /// negative sets no repetition.
        /// </summary>
        public short RepetitionCount;
    }

    public class SysTaskScheduler
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// Per-instance lock, taken only in TasksFolderPath, so threads sharing this instance do
        /// not walk and create folders at the same time.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Folder path relative to the scheduler root, split on backslashes into one subfolder per
        /// segment.
        /// </summary>
        private readonly string _taskCreationPath = "";

        public SysTaskScheduler(PluginHostInvokerV1 pluginHost, string taskCreationPath)
        {
            _pluginHost = pluginHost;
            _taskCreationPath = taskCreationPath;
        }

        /// <summary>
        /// All four Set steps must run before RegisterTask, because registration captures the
        /// definition as it stands at that moment.
        /// </summary>
        public void CreateTask(TaskParams param)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"creating task :{param.TaskName}");

            using (var ts = new TaskService())
            using (var td = ts.NewTask())
            {
                td.RegistrationInfo.Description = param.TaskDescription;
                SetElevation(param, td);
                SetGeneralTaskSettings(td);
                SetTrigger(param, td);
                SetAction(param, td);
                // The registered Task is disposed straight after it is logged; the caller gets
                // nothing back, and failures surface only as exceptions.
                using (var task = RegisterTask(param, ts, td))
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, $"task registered : {task.Name} path :{task.Path}");
                }
            }
        }

        public void RunTask(string taskGuid)
        {
            using (var ts = new TaskService())
            {
                // GetTask is outside the try, so exceptions from the lookup itself reach the
                // caller, while a missing task yields null and is only logged.
                var task = ts.GetTask(_taskCreationPath + @"\" + taskGuid);

                try
                {
                    if (task != null)
                    {
                        _pluginHost.LogMessage((int)LogSeverity.Debug, "Wait complete. Running task with guid " + taskGuid);
                        var runningTask = task.Run();
                        // Polls once a second for up to 60 seconds and stops early once the task
                        // leaves the Running state; the method returns either way and does not
                        // stop the task.
                        for (int i = 0; i < 60; i++)
                        {
                            System.Threading.Tasks.Task.Delay(1000).Wait();
                            if (runningTask.State != TaskState.Running)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        _pluginHost.LogMessage((int)LogSeverity.Debug, "Not running the missed task with id " + taskGuid + " as it does not exist now. Maybe it was deleted.");
                    }
                }
                catch (Exception exInTask)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Exception while running the missed task " + exInTask.Message);
                }
            }
        }

        public bool DeleteTask(string messageId)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "search task for  :" + messageId);

            using (TaskService ts = new TaskService())
            {
                TaskFolder tasksFolder = ts.RootFolder;

                // Walks down one segment at a time. If an indexer lookup throws, the walk stops,
                // and the search runs in the deepest folder reached, possibly the root. No folder
                // is created here.
                foreach (string pathSubstr in _taskCreationPath.Split('\\'))
                {
                    TaskFolder tmpfldr = null;
                    try
                    {
                        tmpfldr = tasksFolder.SubFolders[pathSubstr];
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    tasksFolder = tmpfldr;
                }

                if (tasksFolder != null)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "task folder path  :" + tasksFolder.Path);

                    foreach (Task taskobj in tasksFolder.Tasks)
                    {
                        _pluginHost.LogMessage((int)LogSeverity.Debug, "id for task is :" + messageId);

                        // Matches the plain description text exactly. Only the first matching task
                        // is deleted before returning true.
                        if (messageId == taskobj.Definition.RegistrationInfo.Description)
                        {
                            _pluginHost.LogMessage((int)LogSeverity.Debug, "Delete the task with id :" + messageId);

                            DeleteExistingTask(tasksFolder, taskobj);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool TaskAlreadyExists(string messageId)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "search task for  :" + messageId);

            using (TaskService ts = new TaskService())
            {
                TaskFolder tasksFolder = ts.RootFolder;
                // Same non-creating folder walk as DeleteTask, so a missing subfolder leaves the
                // search in its nearest existing ancestor.
                foreach (string pathSubstr in _taskCreationPath.Split('\\'))
                {
                    TaskFolder tmpfldr = null;
                    try
                    {
                        tmpfldr = tasksFolder.SubFolders[pathSubstr];
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    tasksFolder = tmpfldr;
                }

                if (tasksFolder != null)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "task folder path  :" + tasksFolder.Path);
                    foreach (Task taskobj in tasksFolder.Tasks)
                    {
                        _pluginHost.LogMessage((int)LogSeverity.Debug, "id for task is :" + messageId);

                        if (messageId == taskobj.Definition.RegistrationInfo.Description)
                        {
                            _pluginHost.LogMessage((int)LogSeverity.Debug, "task found id :" + messageId);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the string overload, this expects each description to be a JSON-serialized
        /// trigger and compares message ids read from it.
        /// </summary>
        public bool TaskAlreadyExists(Trigger currentTrigger)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "search task Id:" + currentTrigger.TriggerAction.CmdParam.Data.MessageId);

            using (TaskService ts = new TaskService())
            {
                TaskFolder tasksFolder = ts.RootFolder;

                // Creates any missing folders on the path, so the search always runs in the full
                // configured folder unless a step threw.
                TasksFolderPath(ref tasksFolder);

                if (tasksFolder != null)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "task folder path  :" + tasksFolder.Path);
                    using (var tasksCollection = tasksFolder.Tasks)
                    {
                        foreach (Task taskobj in tasksCollection)
                        {
                            try
                            {
                                // Descriptions that are not valid JSON for this type throw here
                                // and are skipped by the empty catch, as are tasks with null
                                // nested members.
                                var tmptrigger = JsonConvert.DeserializeObject<Trigger>(taskobj.Definition.RegistrationInfo.Description);

                                if (tmptrigger != null && tmptrigger.TriggerAction.CmdParam.Data.MessageId.Equals(currentTrigger.TriggerAction.CmdParam.Data.MessageId))
                                {
                                    _pluginHost.LogMessage((int)LogSeverity.Debug, "id for task is :" + tmptrigger.TriggerAction.CmdParam.Data.MessageId);

                                    // Exact string comparison of the serialized trigger with the
                                    // stored description. Any difference, even with the same
                                    // message id, deletes the old task and returns false, so the
                                    // caller sees it as absent.
                                    if (JsonConvert.SerializeObject(currentTrigger).Equals(taskobj.Definition.RegistrationInfo.Description))
                                    {
                                        _pluginHost.LogMessage((int)LogSeverity.Debug, "TaskAlreadyExists : true");
                                        return true;
                                    }
                                    DeleteExistingTask(tasksFolder, taskobj);
                                    return false;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                _pluginHost.LogMessage((int)LogSeverity.Debug, "TaskAlreadyExists : false");

                return false;
            }

        }

        /// <summary>
        /// Maps each enabled task's name to its description; disabled tasks are left out, and an
        /// empty dictionary comes back when the folder has none.
        /// </summary>
        public Dictionary<string, string> EnabledTasks()
        {
            Dictionary<string, string> EnabledTasks = new Dictionary<string, string>();
            using (TaskService ts = new TaskService())
            {
                TaskFolder tasksFolder = ts.RootFolder;

                TasksFolderPath(ref tasksFolder);

                using (var taskCollection = tasksFolder.Tasks)
                {
                    foreach (Task taskObj in taskCollection)
                    {
                        if (taskObj.Enabled == true)
                        {
                            EnabledTasks[taskObj.Name] = taskObj.Definition.RegistrationInfo.Description;
                        }
                    }
                }
            }

            return EnabledTasks;
        }

        public void DisableTask(string taskGuid)
        {
            using (TaskService ts = new TaskService())
            {
                TaskFolder tasksFolder = ts.RootFolder;
                TasksFolderPath(ref tasksFolder);

                using (var taskCollection = tasksFolder.Tasks)
                {
                    foreach (Task taskObj in taskCollection)
                    {
                        // Only an enabled task with this exact name is changed; RegisterChanges
                        // writes the new Enabled flag back to the scheduler.
                        if (taskObj.Name == taskGuid && taskObj.Enabled == true)
                        {
                            taskObj.Enabled = false;
                            taskObj.RegisterChanges();
                        }
                    }
                    tasksFolder.Dispose();
                }
            }
        }

        private void DeleteExistingTask(TaskFolder taskFolder, Task task)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"deleting task: {task.Name}");
            taskFolder.DeleteTask(task.Name);
        }

        /// <summary>
        /// "SYSTEM" runs the task as the local system account.
        /// </summary>
        private void SetElevation(TaskParams param, TaskDefinition td)
        {
            if (param.Elevation == "SYSTEM")
            {
                td.Principal.UserId = @"NT AUTHORITY\SYSTEM";
            }
        }

        private void SetGeneralTaskSettings(TaskDefinition td)
        {
            // These settings let the task run on battery, without idle or network conditions, run
            // on demand, and start late if a scheduled time was missed.
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.StartWhenAvailable = true;
            td.Settings.AllowDemandStart = true;
            td.Settings.RunOnlyIfIdle = false;
            td.Settings.RunOnlyIfNetworkAvailable = false;
        }

        /// <summary>
        /// creates trigger for the task
        /// </summary>
        private void SetTrigger(TaskParams param, TaskDefinition td)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"setting  trigger for :{param.TaskName}");
            using (var trigger = new TimeTrigger())
            {

                // Example: StartTime 10:00 with a Delay of 30 minutes gives 10:30. If the time is
                // then 10:45, the first branch below sets the start to 10:47.
                var startTime = param.StartTime.Add(param.Delay);

                if (DateTime.Compare(startTime, DateTime.Now) <= 0)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "trigger time alredy elapsed");
                    trigger.StartBoundary = DateTime.Now.AddMinutes(2);
                }
                else
                {
                    trigger.StartBoundary = startTime;
                }

                trigger.RandomDelay = param.RandomDelay;

                if (param.RepetitionCount > 0 && param.RepetitionCount < 4000)
                {
                    trigger.Repetition.Interval = param.Delay;
                    // Duration is count times interval. For example, a count of 3 with a 15-minute
                    // Delay repeats every 15 minutes for 45 minutes.
                    trigger.Repetition.Duration = TimeSpan.FromMinutes(param.RepetitionCount * param.Delay.TotalMinutes);
                }
                else if (param.RepetitionCount >= 4000)
                {
                    trigger.Repetition.Interval = param.Delay;
                    trigger.Repetition.Duration = TimeSpan.FromMinutes(0);
                }

                trigger.Repetition.StopAtDurationEnd = true;
                // A far-future end boundary, so the trigger itself never expires.
                trigger.EndBoundary = new DateTime(9998, 12, 30, 23, 59, 59);
                td.Triggers.Add(trigger);
            }
        }


        private void SetAction(TaskParams param, TaskDefinition td)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"setting  action for :{param.TaskName}");
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"exe path :{param.ExecutablePath}");
            // Example: ExeArgs "a b c" gives the command line "\"a\" \"b\""; the third token is
            // dropped.
            string[] splittedArgs = param.ExeArgs.Split(' ');
            string cmdParam = $"\"{splittedArgs[0]}\" \"{splittedArgs[1]}\"";
            _pluginHost.LogMessage((int)LogSeverity.Debug, $"Params :{cmdParam}");

            using (var action = new ExecAction(param.ExecutablePath, cmdParam, null))
            {
                td.Actions.Add(action);
            }
        }

        private Task RegisterTask(TaskParams param, TaskService ts, TaskDefinition td)
        {
            _pluginHost.LogMessage((int)LogSeverity.Debug, "registering task :" + param.TaskName);

            TaskFolder tasksFolder = ts.RootFolder;
            TasksFolderPath(ref tasksFolder);
            // The folder is disposed right after registration; the returned Task remains the
            // caller's to dispose.
            var taskobj=tasksFolder.RegisterTaskDefinition(param.TaskName, td);
            tasksFolder.Dispose();

            return taskobj;
        }

        private void TasksFolderPath(ref TaskFolder rootFolder)
        {
            // Every segment is resolved in order. Each existing one is entered, each missing one
            // is created, and any exception is swallowed, leaving rootFolder at the last folder
            // reached.
            string[] folders = _taskCreationPath.Split('\\');

            lock (lockObj)
            {
                foreach (string path in folders)
                {
                    try
                    {
                        if (rootFolder.SubFolders.Exists(path))
                        {
                            rootFolder = rootFolder.SubFolders[path];
                        }
                        else
                        {
                            rootFolder = rootFolder.CreateFolder(path);
                            rootFolder = rootFolder.SubFolders[path];
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// True only when NextRunTime holds the sortable form of DateTime.MaxValue, the marker
        /// RecordTaskNextRunTime writes when no further run is due or repetitions are used up.
        /// </summary>
        public bool HasTaskAlreadyRun(string regKeyPath, string elevation)
        {
            RegistryKey regKeyForMissedTask = null;
            try
            {
                // elevation chooses the hive: "SYSTEM" means HKEY_LOCAL_MACHINE and "USER" means
                // HKEY_USERS; any other value opens nothing and returns false.
                if (elevation.Contains("SYSTEM"))
                {
                    regKeyForMissedTask = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                }
                else if (elevation.Contains("USER"))
                {
                    regKeyForMissedTask = Registry.Users.OpenSubKey(regKeyPath, true);
                }

                if (regKeyForMissedTask != null)
                {
                    // A missing value yields "Not found", which never equals the marker.
                    string nextRunTime = (string)regKeyForMissedTask.GetValue("NextRunTime", "Not found");
                    if (nextRunTime != "Not found" && nextRunTime == DateTime.MaxValue.ToString("s"))
                    {
                        _pluginHost.LogMessage((int)LogSeverity.Debug, "Next runtime already set to " + nextRunTime);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as lacking write access for the writable open, is logged and
                // the method returns false.
                _pluginHost.LogMessage((int)LogSeverity.Debug, "Exception " + ex.Message);
            }
            finally
            {
                if (regKeyForMissedTask != null)
                {
                    regKeyForMissedTask.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the task's next run time into the registry key, or the DateTime.MaxValue marker
        /// when the task has no next run or its display count is used up.
        /// </summary>
        public void RecordTaskNextRunTime(string regPath, string elevation, string taskGuid, string maxRepeatCount = "")
        {
            RegistryKey regKeyForMissedTask = null;
            try
            {
                if (elevation.Contains("SYSTEM"))
                {
                    regKeyForMissedTask = Registry.LocalMachine.OpenSubKey(regPath, true);
                }
                else if (elevation.Contains("USER"))
                {
                    regKeyForMissedTask = Registry.Users.OpenSubKey(regPath, true);
                }

                if (regKeyForMissedTask != null)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Setting NextRunTime for " + regPath);

                    // The guid must be the name of an enabled task in the configured folder;
                    // otherwise nothing is written.
                    Dictionary<string, string> EnabledTasks = this.EnabledTasks();
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Enabled tasks count " + EnabledTasks.Count);

                    // Only keys whose path contains "MessagingPlugin" use the toastDisplayCount
                    // counting below.
                    bool isMessageTask = regPath.Contains("MessagingPlugin");
                    using (TaskService ts = new TaskService())
                    {
                        foreach (string taskName in EnabledTasks.Keys)
                        {
                            if (taskName == taskGuid)
                            {
                                _pluginHost.LogMessage((int)LogSeverity.Debug, "Guid found in enabled tasks: " + taskName);

                                string completeTaskFullPath = _taskCreationPath + @"\" + taskGuid;
                                Task task = ts.GetTask(completeTaskFullPath);
                                if (task != null)
                                {
                                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Task is found");

                                    DateTime taskNextRunTime = DateTime.MaxValue;
                                    // A task with no next run keeps the DateTime.MaxValue default,
                                    // so the marker is written and HasTaskAlreadyRun will then
                                    // report true.
                                    if (task.NextRunTime != DateTime.MinValue)
                                    {
                                        if (isMessageTask)
                                        {
                                            _pluginHost.LogMessage((int)LogSeverity.Debug, "max repeat count for guid : " + maxRepeatCount);

                                            // The cast assumes the value was stored as a DWORD.
                                            // Example with maxRepeatCount "3": successive calls
                                            // store 1, 2 and 3, and the next call writes the
                                            // marker instead.
                                            int toastCount = (int)regKeyForMissedTask.GetValue("toastDisplayCount", -1);

                                            if (toastCount != -1)
                                            {
                                                // An empty or non-numeric maxRepeatCount makes
                                                // int.Parse throw; the outer catch logs it and
                                                // NextRunTime is not updated.
                                                if (toastCount >= int.Parse(maxRepeatCount))
                                                {
                                                    _pluginHost.LogMessage((int)LogSeverity.Debug, "as repetitions are already completed :Saving next run time " + taskNextRunTime.ToString());
                                                    regKeyForMissedTask.SetValue("NextRunTime", taskNextRunTime.ToString("s"));
                                                    break;
                                                }
                                                else
                                                {
                                                    toastCount = toastCount + 1;
                                                    regKeyForMissedTask.SetValue("toastDisplayCount", toastCount, RegistryValueKind.DWord);
                                                }
                                            }
                                            else
                                            {
                                                regKeyForMissedTask.SetValue("toastDisplayCount", 1, RegistryValueKind.DWord);

                                            }
                                        }
                                        {
                                            taskNextRunTime = task.NextRunTime;
                                        }
                                    }

                                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Saving next run time " + taskNextRunTime.ToString());
                                    regKeyForMissedTask.SetValue("NextRunTime", taskNextRunTime.ToString("s"));
                                    break;
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage((int)LogSeverity.Debug, "Exception while recording last time " + ex);
            }
            finally
            {
                if (regKeyForMissedTask != null)
                {
                    regKeyForMissedTask.Close();
                }
            }
        }

        /// <summary>
        /// True only when NextRunTime parses as a date earlier than now; the MaxValue marker, a
        /// missing value or an unparseable value all give false.
        /// </summary>
        public bool IsActionMissed(string regPath, string elevation)
        {
            RegistryKey regKeyForMissedTask = null;


            string nextRunTime = null;
            DateTime nextRunTimeDateTime = DateTime.MaxValue;
            // Opening the key is outside the try, so registry exceptions here reach the caller,
            // and a null elevation throws NullReferenceException.
            if (elevation.Contains("SYSTEM"))
            {
                regKeyForMissedTask = Registry.LocalMachine.OpenSubKey(regPath, true);
            }
            else if (elevation.Contains("USER"))
            {
                regKeyForMissedTask = Registry.Users.OpenSubKey(regPath, true);
            }

            if (regKeyForMissedTask != null)
            {
                try
                {
                    nextRunTime = (string)regKeyForMissedTask.GetValue("NextRunTime", "Not found");
                    if (nextRunTime != "Not found")
                    {
                        // TryParse uses the current culture, while the stored value is in the
                        // culture-invariant sortable "s" format.
                        if (DateTime.TryParse(nextRunTime, out nextRunTimeDateTime))
                        {
                            _pluginHost.LogMessage((int)LogSeverity.Error, "Comparing :" + DateTime.Now + " " + nextRunTimeDateTime);
                            if (DateTime.Compare(DateTime.Now, nextRunTimeDateTime) > 0)
                            {
                                _pluginHost.LogMessage((int)LogSeverity.Error, "Action got missed");
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage((int)LogSeverity.Debug, "Exception occurred: " + ex.Message);
                }
                finally
                {
                    regKeyForMissedTask.Close();
                }
            }
            _pluginHost.LogMessage((int)LogSeverity.Debug, "Action not missed");
            return false;
        }
    }
}
