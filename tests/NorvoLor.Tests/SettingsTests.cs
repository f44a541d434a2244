/*
 * Checks that choices made through SettingsViewModel's three commands persist. The answers are fed
 * to the dialogs in order, and a second view model over the same home must read them back as
 * labels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIns;
using Xunit;

namespace NorvoLor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ChoicesMadeOnTheSettingsPageAreReadBack()
        {
            TestApp.NewHome();
            var answers = new Queue<string>(new[] { "keeper@example.org", "Metric", "1" });
            // Returns null once the queue is empty.
            Terminal.Ask = text => Task.FromResult(answers.TryDequeue(out string answer) ? answer : null);
            var page = new SettingsViewModel();

            page.EmailAddressCommand.Execute(null);
            page.UnitsCommand.Execute(null);
            page.CloudCommand.Execute(null);
            // Waits up to 5 seconds until all three answers have been taken.
            MainThread.RunUntil(() => answers.Count == 0, System.TimeSpan.FromSeconds(5));

            var reopened = new SettingsViewModel();
            Assert.Equal("e-mail: keeper@example.org", reopened.EmailLabel);
            Assert.Equal("Units: Metric", reopened.UnitsLabel);
            // The cloud answer "1" is read back as "Always".
            Assert.Equal("Update to Cloud: Always", reopened.CloudLabel);
        }
    }
}
