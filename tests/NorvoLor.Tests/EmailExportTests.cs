/*
 * Sends one email through the app's service from a fresh home, then checks the attachment written
 * to sdcard and the message file and attachment copy in the outbox.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace NorvoLor.Tests
{
    public class EmailExportTests
    {
        [Fact]
        public async Task SendEmailLeavesTheExportAndTheMessageInTheOutbox()
        {
            string home = TestApp.NewHome();
            Settings.DefaultEmail = "keeper@example.org";

            await eMailService.sendEmail("Rebuild log", "Here is the log.", "time,weight\n1,20.5\n", "RebuildLog.csv");

            Assert.Equal("time,weight\n1,20.5\n", File.ReadAllText(Path.Combine(home, "sdcard", "RebuildLog.csv")));
            // Single fails if the send left no folder or more than one.
            string sent = Directory.GetDirectories(Path.Combine(home, "outbox")).Single();
            string message = File.ReadAllText(Path.Combine(sent, "message.txt"));
            Assert.Contains("To: keeper@example.org", message);
            Assert.Contains("Subject: Rebuild log", message);
            // The body text appears wrapped in an h1 element.
            Assert.Contains("<h1>Here is the log.</h1>", message);
            Assert.Equal("time,weight\n1,20.5\n", File.ReadAllText(Path.Combine(sent, "RebuildLog.csv")));
        }
    }
}
