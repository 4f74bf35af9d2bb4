/*
 * Tests that Logging.Debug appends a formatted line to the log file under the user's application
 * data folder. Also tests that Logging.Crash posts a report to the account server and does not
 * throw when nothing answers.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelneTo.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Debug_AppendsTimeLevelNameMessageAndArguments()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalriRio", "Log.txt");
            // A unique message proves that the last line read comes from this call.
            string message = "checked " + Guid.NewGuid();

            Logging.Debug("Plugins", message, Logging.VariationBug.Warning, "a.dll", "b.dll");

            string line = File.ReadAllLines(log).Last();
            // Expects the line to open with a two-digit date and time, followed by a space.
            Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d ", line);
            Assert.Contains("Warning", line);
            Assert.Contains("Plugins", line);
            Assert.Contains(message, line);
            // Extra arguments are expected to be joined by a comma and a space.
            Assert.Contains("a.dll, b.dll", line);
        }

        [Fact]
        public void Crash_PostsTheReportToTheCrashAddress_AndNeverThrows()
        {
            using (var server = new LocalServer(path => (200, new byte[0])))
            {
                AppSettings.SERVER_ACCOUNT = server.Url;
                Logging.Crash("Tracking:test", "boom", "Void Send()", null, "MelneTo.dll", 5, "MelneTo");

                Assert.True(server.Requests.TryTake(out var request, 5000));
                var (path, body) = request;
                Assert.Equal("/api_tracking_crash.php", path);
                // The body is expected to hold one "NAME: value" line per field.
                Assert.Contains("USER: " + AppSettings.KeyId + "\n", body);
                Assert.Contains("VERSION: MelneTo." + AppSettings.Version + "\n", body);
                Assert.Contains("EVENT: Tracking:test\n", body);
                Assert.Contains("DESCRIPTION: boom\n", body);
                Assert.Contains("MODULES: MelneTo.dll\n", body);
                Assert.Contains("RESULT: 5\n", body);
            }

            // A port that was just released and has no listener, so the post fails; the test
            // passes only if Crash swallows that.
            AppSettings.SERVER_ACCOUNT = "http://127.0.0.1:" + LocalServer.FreePort() + "/";
            Logging.Crash("Tracking:test", "nothing listens");
        }
    }
}
