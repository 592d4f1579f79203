/*
 * Runs SysTaskScheduler's operations once against a temporary folder, a registry key under
 * HKEY_LOCAL_MACHINE and a task folder, with ConsoleHost printing what the library logs. Two tasks
 * that run touch on two files are created, listed, looked up, run, recorded in the registry,
 * checked, disabled and deleted. The registry key and the folder are removed at the end. The
 * numbers in the printed headings label operations and do not follow the order of the calls.
 */
using Evritra.PluginUtilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginUtilities;
using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// Does the host's part: writes each message the library logs, with its level, to the console.
    /// </summary>
    public class ConsoleHost : PluginHostInvokerV1
    {
        public override void LogMessage(int level, string message)
        {
            // An int that matches no LogSeverity member prints as its number.
            Console.WriteLine($"  [{(LogSeverity)level}] {message}");
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var scheduler = new SysTaskScheduler(new ConsoleHost(), @"PluginUtilitiesExample\Tasks");
            string workDir = Path.Combine(Path.GetTempPath(), "PluginUtilitiesExample");
            Directory.CreateDirectory(workDir);
            string firstFile = Path.Combine(workDir, "first.txt");
            string secondFile = Path.Combine(workDir, "second.txt");
            const string regPath = @"SOFTWARE\PluginUtilitiesExample";

            // Its JSON becomes the task description, so TaskAlreadyExists(trigger) below can find
            // the task by that text and its MessageId.
            var trigger = new Trigger { TriggerAction = new TriggerAction { CmdParam = new CmdParam { Data = new Data { MessageId = "message-1" } } } };
            // The tests expect a trigger starting 30 minutes after StartTime, repeating every 30
            // minutes for 90 minutes (three repetitions), under the NT AUTHORITY\SYSTEM principal.
            var triggerTask = new TaskParams
            {
                TaskName = "trigger-task",
                TaskDescription = JsonConvert.SerializeObject(trigger),
                ExecutablePath = "touch",
                ExeArgs = firstFile + " " + secondFile,
                Elevation = "SYSTEM",
                StartTime = DateTime.Now,
                Delay = TimeSpan.FromMinutes(30),
                RepetitionCount = 3
            };
            var messageTask = triggerTask;
            messageTask.TaskName = "message-task";
            messageTask.TaskDescription = "message-2";

            Console.WriteLine("1. CreateTask, twice");
            scheduler.CreateTask(triggerTask);
            scheduler.CreateTask(messageTask);

            Console.WriteLine("6. EnabledTasks");
            foreach (var task in scheduler.EnabledTasks())
            {
                Console.WriteLine($"   {task.Key}: {task.Value}");
            }

            Console.WriteLine("4. TaskAlreadyExists(\"message-2\"): " + scheduler.TaskAlreadyExists("message-2"));
            Console.WriteLine("5. TaskAlreadyExists(trigger): " + scheduler.TaskAlreadyExists(trigger));

            Console.WriteLine("2. RunTask(\"trigger-task\")");
            scheduler.RunTask("trigger-task");
            Console.WriteLine($"   {firstFile} exists: {File.Exists(firstFile)}, {secondFile} exists: {File.Exists(secondFile)}");

            // The key has to exist first, because RecordTaskNextRunTime writes nothing when it is
            // missing.
            Registry.LocalMachine.CreateSubKey(regPath).Close();
            Console.WriteLine("8. RecordTaskNextRunTime");
            scheduler.RecordTaskNextRunTime(regPath, "SYSTEM", "trigger-task");
            using (var key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                Console.WriteLine("   NextRunTime in the registry: " + key.GetValue("NextRunTime"));
            }
            // IsActionMissed is true only when the stored NextRunTime parses and lies in the past.
            Console.WriteLine("10. IsActionMissed: " + scheduler.IsActionMissed(regPath, "SYSTEM"));
            Console.WriteLine("9. HasTaskAlreadyRun: " + scheduler.HasTaskAlreadyRun(regPath, "SYSTEM"));

            Console.WriteLine("7. DisableTask(\"trigger-task\")");
            scheduler.DisableTask("trigger-task");
            Console.WriteLine("   enabled tasks now: " + string.Join(", ", scheduler.EnabledTasks().Keys));

            // This matches a message id against task descriptions, not a task name, and returns
            // whether a task was deleted.
            Console.WriteLine("3. DeleteTask(\"message-2\"): " + scheduler.DeleteTask("message-2"));
            Console.WriteLine("   TaskAlreadyExists(\"message-2\") now: " + scheduler.TaskAlreadyExists("message-2"));

            Registry.LocalMachine.DeleteSubKeyTree(regPath);
            Directory.Delete(workDir, true);
        }
    }
}
