using Evritra.PluginUtilities;
using Microsoft.Win32;
using System;
using Xunit;

namespace PluginUtilities.Tests
{
    /// <summary>
    /// Runs SysTaskScheduler as a plugin does, with this class doing the host's part.
    /// </summary>
    public class SysTaskSchedulerTests : PluginHostInvokerV1, IDisposable
    {
        private readonly string _regPath = @"SOFTWARE\PluginUtilitiesTests" + Guid.NewGuid().ToString("N");
        private readonly SysTaskScheduler _scheduler;

        public SysTaskSchedulerTests()
        {
            _scheduler = new SysTaskScheduler(this, @"PluginUtilitiesTests\" + Guid.NewGuid().ToString("N"));
        }

        public override void LogMessage(int level, string message)
        {
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_regPath, false);
        }

        [Fact]
        public void IsActionMissed_NextRunTimeInThePast_IsMissed()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(_regPath))
            {
                key.SetValue("NextRunTime", DateTime.Now.AddHours(-1).ToString("s"));
            }

            Assert.True(_scheduler.IsActionMissed(_regPath, "SYSTEM"));
        }
    }
}
