// Stand-in for the Windows Task Scheduler and the TaskScheduler package's wrapper of it, used off Windows where
// there is no Task Scheduler. It holds only what SysTaskScheduler calls: one in-memory store of folders and tasks
// for the whole process, shared by every TaskService; a task's run starts its ExecAction's program.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        /// <summary>
        /// The root folder "\" of the process-wide store; it also serves as the store's lock.
        /// </summary>
        internal static readonly TaskFolder Root = new TaskFolder(@"\");

        public TaskFolder RootFolder
        {
            get { return Root; }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Backslash-separated path below the root; null when a folder or the task is missing.
        /// </summary>
        public Task GetTask(string path)
        {
            string[] parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            TaskFolder folder = Root;
            lock (Root)
            {
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (!folder.Folders.TryGetValue(parts[i], out folder))
                    {
                        return null;
                    }
                }

                Task task;
                return parts.Length > 0 && folder.Registered.TryGetValue(parts[parts.Length - 1], out task) ? task.Copy() : null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder : IDisposable
    {
        internal readonly Dictionary<string, TaskFolder> Folders = new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Task> Registered = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        internal TaskFolder(string path)
        {
            Path = path;
            SubFolders = new TaskFolderCollection(this);
        }

        public string Path { get; }

        public TaskFolderCollection SubFolders { get; }

        /// <summary>
        /// A snapshot of the folder's registered tasks.
        /// </summary>
        public TaskCollection Tasks
        {
            get
            {
                var tasks = new TaskCollection();
                lock (TaskService.Root)
                {
                    foreach (Task task in Registered.Values)
                    {
                        tasks.Add(task.Copy());
                    }
                }
                return tasks;
            }
        }

        public TaskFolder CreateFolder(string name)
        {
            var folder = new TaskFolder(ChildPath(name));
            lock (TaskService.Root)
            {
                Folders.Add(name, folder);
            }
            return folder;
        }

        /// <summary>
        /// Stores the definition under the name, enabled, replacing a task of that name.
        /// </summary>
        public Task RegisterTaskDefinition(string name, TaskDefinition definition)
        {
            var task = new Task(this, name, definition, true);
            lock (TaskService.Root)
            {
                Registered[name] = task;
            }
            return task.Copy();
        }

        public void DeleteTask(string name)
        {
            lock (TaskService.Root)
            {
                Registered.Remove(name);
            }
        }

        internal string ChildPath(string name)
        {
            return (Path == @"\" ? "" : Path) + @"\" + name;
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolderCollection
    {
        private readonly TaskFolder _folder;

        internal TaskFolderCollection(TaskFolder folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Throws KeyNotFoundException when there is no such folder.
        /// </summary>
        public TaskFolder this[string name]
        {
            get
            {
                lock (TaskService.Root)
                {
                    return _folder.Folders[name];
                }
            }
        }

        public bool Exists(string name)
        {
            lock (TaskService.Root)
            {
                return _folder.Folders.ContainsKey(name);
            }
        }
    }

    public class TaskCollection : List<Task>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A copy of a registered task; a change of Enabled reaches the store only through RegisterChanges.
    /// </summary>
    public class Task : IDisposable
    {
        private readonly TaskFolder _folder;

        internal Task(TaskFolder folder, string name, TaskDefinition definition, bool enabled)
        {
            _folder = folder;
            Name = name;
            Definition = definition;
            Enabled = enabled;
        }

        public string Name { get; }

        public string Path
        {
            get { return _folder.ChildPath(Name); }
        }

        public TaskDefinition Definition { get; }

        public bool Enabled { get; set; }

        /// <summary>
        /// The earliest next run of the task's time triggers, or DateTime.MinValue when none runs again.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                DateTime now = DateTime.Now;
                DateTime earliest = DateTime.MinValue;
                foreach (TimeTrigger trigger in Definition.Triggers)
                {
                    DateTime next = trigger.NextRunAfter(now);
                    if (next != DateTime.MinValue && (earliest == DateTime.MinValue || next < earliest))
                    {
                        earliest = next;
                    }
                }
                return earliest;
            }
        }

        public void RegisterChanges()
        {
            lock (TaskService.Root)
            {
                if (_folder.Registered.ContainsKey(Name))
                {
                    _folder.Registered[Name] = Copy();
                }
            }
        }

        /// <summary>
        /// Starts the program of the task's first action with its arguments, without a shell.
        /// </summary>
        public RunningTask Run()
        {
            ExecAction action = Definition.Actions[0];
            var startInfo = new ProcessStartInfo(action.Path, action.Arguments) { UseShellExecute = false };
            if (action.WorkingDirectory != null)
            {
                startInfo.WorkingDirectory = action.WorkingDirectory;
            }
            return new RunningTask(Process.Start(startInfo));
        }

        internal Task Copy()
        {
            return new Task(_folder, Name, Definition, Enabled);
        }

        public void Dispose()
        {
        }
    }

    public enum TaskState
    {
        Ready,
        Running
    }

    public class RunningTask
    {
        private readonly Process _process;

        internal RunningTask(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Running until the started program has exited, then Ready.
        /// </summary>
        public TaskState State
        {
            get { return _process.HasExited ? TaskState.Ready : TaskState.Running; }
        }
    }

    public class TaskDefinition : IDisposable
    {
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();

        public TaskPrincipal Principal { get; } = new TaskPrincipal();

        public TaskSettings Settings { get; } = new TaskSettings();

        public List<TimeTrigger> Triggers { get; } = new List<TimeTrigger>();

        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        public void Dispose()
        {
        }
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool AllowDemandStart { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
    }

    public class TimeTrigger : IDisposable
    {
        public DateTime StartBoundary { get; set; }

        public DateTime EndBoundary { get; set; } = DateTime.MaxValue;

        public TimeSpan RandomDelay { get; set; }

        public RepetitionPattern Repetition { get; } = new RepetitionPattern();

        /// <summary>
        /// StartBoundary while it lies ahead, else the next repetition within Repetition.Duration (zero: no end);
        /// DateTime.MinValue when that is not before EndBoundary or there is none.
        /// </summary>
        internal DateTime NextRunAfter(DateTime now)
        {
            DateTime next = StartBoundary;
            if (next <= now && Repetition.Interval > TimeSpan.Zero)
            {
                long intervalsPassed = (now - StartBoundary).Ticks / Repetition.Interval.Ticks + 1;
                next = StartBoundary.AddTicks(intervalsPassed * Repetition.Interval.Ticks);
                if (Repetition.Duration > TimeSpan.Zero && next > StartBoundary + Repetition.Duration)
                {
                    return DateTime.MinValue;
                }
            }
            return next > now && next < EndBoundary ? next : DateTime.MinValue;
        }

        public void Dispose()
        {
        }
    }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
        public bool StopAtDurationEnd { get; set; }
    }

    public class ExecAction : IDisposable
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }

        public void Dispose()
        {
        }
    }
}
