/*
 * Launches the app with no arguments in a new NORVOLOR_HOME. It checks that the first screen is
 * the hive list, the reported screen height, and that within 40 seconds the screen text includes
 * all three sensor addresses. The finally block puts the app to sleep and restores Ask and the
 * environment.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DroidHost;
using StandIns;
using Xunit;

namespace NorvoLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void LauncherStartsTheHiveListShowingTheSampleSensors()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            Func<string, Task<string>> ask = Terminal.Ask;
            Environment.SetEnvironmentVariable("NORVOLOR_HOME", Path.Combine(Path.GetTempPath(), "norvolor-start-" + Guid.NewGuid().ToString("N")));
            Terminal.Ask = text => Task.FromResult("");
            MainThread.Clear();
            try
            {
                Launcher.Launch(new string[0]);
                Assert.IsType<HiveList>(Launcher.OnScreen());
                // The stand-in screen's 1920 pixels less its 63-pixel status bar and 126-pixel navigation bar.
                Assert.Equal(1920 - 63 - 126, App.ScreenHeight);
                string[] sensors = { "1E:42:07", "2B:43:11", "3C:49:25" };
                // A new Screen is built from the current page on each poll, and its last text is
                // the failure message.
                Assert.True(MainThread.RunUntil(() => sensors.All(new Screen(Launcher.OnScreen()).Text.Contains), TimeSpan.FromSeconds(40)),
                    new Screen(Launcher.OnScreen()).Text);
            }
            finally
            {
                // Runs in finally, so the app is put to sleep even when an assertion fails.
                Launcher.Sleep();
                Terminal.Ask = ask;
                Environment.SetEnvironmentVariable("NORVOLOR_HOME", null);
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    }
}
