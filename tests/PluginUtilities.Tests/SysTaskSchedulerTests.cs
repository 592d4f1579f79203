/*
 * Checks SysTaskScheduler's task and registry behaviour through its public calls and reads the
 * results back through TaskService and the registry. Params builds every task with a start two
 * days ahead, so tests can predict the trigger's exact start. The log collected by LogMessage lets
 * tests assert on messages. Dispose removes both registry hives' keys and the tasks left in the
 * test's folder.
 */
using Evritra.PluginUtilities;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PluginUtilities.Tests
{
    /// <summary>
    /// Runs SysTaskScheduler as a plugin does, with this class doing the host's part; each test has its own task
    /// folder path and registry key, removed after.
    /// </summary>
    public class SysTaskSchedulerTests : PluginHostInvokerV1, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder. The "N" format
        /// gives 32 hex digits with no hyphens or braces.
        /// </summary>
        private readonly string _folderPath = @"PluginUtilitiesTests\" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// No separator before the Guid, so this is a single key directly under SOFTWARE.
        /// </summary>
        private readonly string _regPath = @"SOFTWARE\PluginUtilitiesTests" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Midnight two days ahead is never in the past, so CreateTask keeps it, and the trigger
        /// start is exactly _start plus the 30-minute delay.
        /// </summary>
        private readonly DateTime _start = DateTime.Today.AddDays(2);
        private readonly List<string> _log = new List<string>();
        private readonly SysTaskScheduler _scheduler;

        public SysTaskSchedulerTests()
        {
            _scheduler = new SysTaskScheduler(this, _folderPath);
        }

        /// <summary>
        /// The level is dropped; tests only search the message text.
        /// </summary>
        public override void LogMessage(int level, string message)
        {
            _log.Add(message);
        }

        public void Dispose()
        {
            // Passing false avoids an exception when a test never created the key. Users is
            // cleared as well because USER elevation writes there.
            Registry.LocalMachine.DeleteSubKeyTree(_regPath, false);
            Registry.Users.DeleteSubKeyTree(_regPath, false);
            using (var ts = new TaskService())
            {
                TaskFolder folder = ts.RootFolder;
                // Walks "PluginUtilitiesTests" and then the Guid segment, and returns if either is
                // missing. Only the tasks are deleted, and the folders stay.
                foreach (string name in _folderPath.Split('\\'))
                {
                    folder = folder.SubFolders.Exists(name) ? folder.SubFolders[name] : null;
                    if (folder == null)
                    {
                        return;
                    }
                }
                // Tasks returns a new collection, so deleting while iterating does not change the
                // list being walked.
                foreach (Task task in folder.Tasks)
                {
                    folder.DeleteTask(task.Name);
                }
            }
        }

        /// <summary>
        /// The description is what DeleteTask and TaskAlreadyExists(string) treat as the message
        /// id.
        /// </summary>
        private TaskParams Params(string name, string description)
        {
            return new TaskParams
            {
                TaskName = name,
                TaskDescription = description,
                ExecutablePath = "touch",
                ExeArgs = "first second",
                Elevation = "SYSTEM",
                StartTime = _start,
                Delay = TimeSpan.FromMinutes(30)
            };
        }

        /// <summary>
        /// Returns null when the folder or the task is missing, which tests use to check deletion.
        /// </summary>
        private Task GetTask(string name)
        {
            using (var ts = new TaskService())
            {
                return ts.GetTask(_folderPath + @"\" + name);
            }
        }

        /// <summary>
        /// Sets the stored value directly, so the check methods can be tested without creating a
        /// task.
        /// </summary>
        private void SetNextRunTime(string nextRunTime)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(_regPath))
            {
                key.SetValue("NextRunTime", nextRunTime);
            }
        }

        private static Trigger NewTrigger(string messageId)
        {
            return new Trigger { TriggerAction = new TriggerAction { CmdParam = new CmdParam { Data = new Data { MessageId = messageId } } } };
        }

        /// <summary>
        /// "one two three" becomes "\"one\" \"two\"": only the first two arguments are kept, and
        /// each is quoted. The start is 30 minutes after _start.
        /// </summary>
        [Fact]
        public void CreateTask_RegistersTaskWithTriggerPrincipalAndFirstTwoArgumentsQuoted()
        {
            TaskParams param = Params("t1", "m1");
            param.ExeArgs = "one two three";
            _scheduler.CreateTask(param);

            TaskDefinition definition = GetTask("t1").Definition;
            Assert.Equal("m1", definition.RegistrationInfo.Description);
            Assert.Equal(@"NT AUTHORITY\SYSTEM", definition.Principal.UserId);
            Assert.Equal(_start.AddMinutes(30), definition.Triggers[0].StartBoundary);
            Assert.Equal("touch", definition.Actions[0].Path);
            Assert.Equal("\"one\" \"two\"", definition.Actions[0].Arguments);
        }

        /// <summary>
        /// A start of yesterday is expected to move to about two minutes ahead. The 100 to 120
        /// second range allows for time spent between creation and the check.
        /// </summary>
        [Fact]
        public void CreateTask_PastStart_MovesToAboutTwoMinutesFromNow()
        {
            TaskParams param = Params("t1", "m1");
            param.StartTime = DateTime.Now.AddDays(-1);
            _scheduler.CreateTask(param);

            TimeSpan fromNow = GetTask("t1").Definition.Triggers[0].StartBoundary - DateTime.Now;
            Assert.InRange(fromNow.TotalSeconds, 100, 120);
        }

        /// <summary>
        /// A count of 3 gives a 30-minute interval and 90 minutes of duration (3 × 30). A count of
        /// 4000 keeps the interval but has zero duration, which NextRunAfter reads as no end. A
        /// count of 0 sets no repetition.
        /// </summary>
        [Theory]
        [InlineData(3, 30, 90)]
        [InlineData(4000, 30, 0)]
        [InlineData(0, 0, 0)]
        public void CreateTask_RepetitionCount_SetsRepetition(short count, int intervalMinutes, int durationMinutes)
        {
            TaskParams param = Params("t1", "m1");
            param.RepetitionCount = count;
            _scheduler.CreateTask(param);

            RepetitionPattern repetition = GetTask("t1").Definition.Triggers[0].Repetition;
            Assert.Equal(TimeSpan.FromMinutes(intervalMinutes), repetition.Interval);
            Assert.Equal(TimeSpan.FromMinutes(durationMinutes), repetition.Duration);
        }

        /// <summary>
        /// Only SYSTEM sets a principal, so with any other elevation UserId stays null.
        /// </summary>
        [Fact]
        public void CreateTask_OtherElevation_LeavesPrincipal()
        {
            TaskParams param = Params("t1", "m1");
            param.Elevation = "USER";
            _scheduler.CreateTask(param);

            Assert.Null(GetTask("t1").Definition.Principal.UserId);
        }

        /// <summary>
        /// This starts a real process. Asserting right after RunTask expects the files to exist
        /// when it returns, and finally removes the directory even on failure.
        /// </summary>
        [Fact]
        public void RunTask_StartsTheTasksProgram()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                TaskParams param = Params("t1", "m1");
                param.ExeArgs = Path.Combine(dir, "a") + " " + Path.Combine(dir, "b");
                _scheduler.CreateTask(param);

                _scheduler.RunTask("t1");

                Assert.True(File.Exists(Path.Combine(dir, "a")));
                Assert.True(File.Exists(Path.Combine(dir, "b")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A missing task must not throw; the outcome is expected to show only as a logged message.
        /// </summary>
        [Fact]
        public void RunTask_MissingTask_OnlyLogs()
        {
            _scheduler.RunTask("missing");

            Assert.Contains(_log, message => message.Contains("does not exist"));
        }

        /// <summary>
        /// Matching is by description, so "m1" removes t1 and leaves t2 untouched.
        /// </summary>
        [Fact]
        public void DeleteTask_DeletesTheTaskWithThatMessageId()
        {
            _scheduler.CreateTask(Params("t1", "m1"));
            _scheduler.CreateTask(Params("t2", "m2"));

            Assert.True(_scheduler.DeleteTask("m1"));
            Assert.Null(GetTask("t1"));
            Assert.NotNull(GetTask("t2"));
        }

        /// <summary>
        /// Looking up a message id must not delete the task it finds.
        /// </summary>
        [Fact]
        public void TaskAlreadyExists_MessageId_FindsTaskAndKeepsIt()
        {
            _scheduler.CreateTask(Params("t1", "m1"));

            Assert.True(_scheduler.TaskAlreadyExists("m1"));
            Assert.NotNull(GetTask("t1"));
        }

        [Fact]
        public void DeleteTaskAndTaskAlreadyExists_NoMatch_GiveFalse()
        {
            _scheduler.CreateTask(Params("t1", "m1"));

            Assert.False(_scheduler.TaskAlreadyExists("m2"));
            Assert.False(_scheduler.DeleteTask("m2"));
            Assert.NotNull(GetTask("t1"));
        }

        /// <summary>
        /// The extra segment does not exist, so the search is expected to fall back to _folderPath,
        /// the deepest folder found, where t1 lives.
        /// </summary>
        [Fact]
        public void DeleteTaskAndTaskAlreadyExists_MissingFolderSegment_SearchDeepestFolderFound()
        {
            _scheduler.CreateTask(Params("t1", "m1"));
            var scheduler = new SysTaskScheduler(this, _folderPath + @"\missing");

            Assert.True(scheduler.TaskAlreadyExists("m1"));
            Assert.True(scheduler.DeleteTask("m1"));
            Assert.Null(GetTask("t1"));
        }

        [Fact]
        public void TaskAlreadyExists_Trigger_FindsTaskWithSameJson()
        {
            Trigger trigger = NewTrigger("m1");
            _scheduler.CreateTask(Params("t1", JsonConvert.SerializeObject(trigger)));

            Assert.True(_scheduler.TaskAlreadyExists(trigger));
        }

        /// <summary>
        /// Substring(1) drops the JSON's opening brace, so the description becomes {"Other":1,...}
        /// with the same MessageId but different text. Such a task is expected to be deleted and
        /// reported as absent.
        /// </summary>
        [Fact]
        public void TaskAlreadyExists_Trigger_SameMessageIdOtherJson_DeletesTaskAndGivesFalse()
        {
            _scheduler.CreateTask(Params("t1", "{\"Other\":1," + JsonConvert.SerializeObject(NewTrigger("m1")).Substring(1)));

            Assert.False(_scheduler.TaskAlreadyExists(NewTrigger("m1")));
            Assert.Null(GetTask("t1"));
        }

        /// <summary>
        /// "m1" is not trigger JSON and must be skipped rather than deleted, while t2's matching
        /// JSON still makes the result true.
        /// </summary>
        [Fact]
        public void TaskAlreadyExists_Trigger_SkipsDescriptionThatIsNotTriggerJson()
        {
            Trigger trigger = NewTrigger("m1");
            _scheduler.CreateTask(Params("t1", "m1"));
            _scheduler.CreateTask(Params("t2", JsonConvert.SerializeObject(trigger)));

            Assert.True(_scheduler.TaskAlreadyExists(trigger));
            Assert.NotNull(GetTask("t1"));
        }

        [Fact]
        public void EnabledTasks_ListsNameAndDescription()
        {
            _scheduler.CreateTask(Params("t1", "m1"));

            Assert.Equal(new Dictionary<string, string> { { "t1", "m1" } }, _scheduler.EnabledTasks());
        }

        /// <summary>
        /// Enabled = false must persist in the store, so only t2 remains in EnabledTasks.
        /// </summary>
        [Fact]
        public void DisableTask_KeepsTaskDisabledAndDropsItFromEnabledTasks()
        {
            _scheduler.CreateTask(Params("t1", "m1"));
            _scheduler.CreateTask(Params("t2", "m2"));

            _scheduler.DisableTask("t1");

            Assert.False(GetTask("t1").Enabled);
            Assert.Equal(new[] { "t2" }, _scheduler.EnabledTasks().Keys);
        }

        /// <summary>
        /// SYSTEM writes under HKEY_LOCAL_MACHINE and USER under HKEY_USERS. The value is the
        /// trigger start in sortable "s" form, e.g. _start + 30 minutes.
        /// </summary>
        [Theory]
        [InlineData("SYSTEM")]
        [InlineData("USER")]
        public void RecordTaskNextRunTime_WritesNextRunTimeUnderTheElevationsHive(string elevation)
        {
            RegistryKey hive = elevation == "USER" ? Registry.Users : Registry.LocalMachine;
            _scheduler.CreateTask(Params("t1", "m1"));
            hive.CreateSubKey(_regPath).Close();

            _scheduler.RecordTaskNextRunTime(_regPath, elevation, "t1");

            using (var key = hive.OpenSubKey(_regPath))
            {
                Assert.Equal(_start.AddMinutes(30).ToString("s"), key.GetValue("NextRunTime"));
            }
        }

        /// <summary>
        /// With "2" as the fourth argument, two calls are not yet a finished run, and the third
        /// writes the finished marker. toastDisplayCount is read back as the int 2, not a string.
        /// </summary>
        [Fact]
        public void RecordTaskNextRunTime_MessageTask_CountsDisplaysThenWritesFinishedMarker()
        {
            string regPath = _regPath + @"\MessagingPlugin";
            _scheduler.CreateTask(Params("t1", "m1"));
            Registry.LocalMachine.CreateSubKey(regPath).Close();

            _scheduler.RecordTaskNextRunTime(regPath, "SYSTEM", "t1", "2");
            _scheduler.RecordTaskNextRunTime(regPath, "SYSTEM", "t1", "2");
            Assert.False(_scheduler.HasTaskAlreadyRun(regPath, "SYSTEM"));
            _scheduler.RecordTaskNextRunTime(regPath, "SYSTEM", "t1", "2");

            Assert.True(_scheduler.HasTaskAlreadyRun(regPath, "SYSTEM"));
            using (var key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                Assert.Equal(2, key.GetValue("toastDisplayCount"));
            }
        }

        /// <summary>
        /// The key is not created when it is missing.
        /// </summary>
        [Fact]
        public void RecordTaskNextRunTime_MissingKey_WritesNothing()
        {
            _scheduler.CreateTask(Params("t1", "m1"));

            _scheduler.RecordTaskNextRunTime(_regPath, "SYSTEM", "t1");

            Assert.Null(Registry.LocalMachine.OpenSubKey(_regPath));
        }

        /// <summary>
        /// DateTime.MaxValue in "s" form, 9999-12-31T23:59:59, is the finished marker.
        /// </summary>
        [Fact]
        public void HasTaskAlreadyRun_FinishedMarker_IsTrue()
        {
            SetNextRunTime(DateTime.MaxValue.ToString("s"));

            Assert.True(_scheduler.HasTaskAlreadyRun(_regPath, "SYSTEM"));
        }

        [Fact]
        public void IsActionMissed_NextRunTimeInThePast_IsMissed()
        {
            SetNextRunTime(DateTime.Now.AddHours(-1).ToString("s"));

            Assert.True(_scheduler.IsActionMissed(_regPath, "SYSTEM"));
        }

        /// <summary>
        /// A time in year 9000 lies ahead, and text that does not parse is also not treated as
        /// missed.
        /// </summary>
        [Theory]
        [InlineData("9000-01-01T00:00:00")]
        [InlineData("not a time")]
        public void IsActionMissed_NextRunTimeAheadOrUnparsable_IsNotMissed(string nextRunTime)
        {
            SetNextRunTime(nextRunTime);

            Assert.False(_scheduler.IsActionMissed(_regPath, "SYSTEM"));
        }
    }
}
