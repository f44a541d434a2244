// Stand-in for the phone's dialog window, shared by the Acr.UserDialogs and Page.DisplayAlert /
// DisplayActionSheet stand-ins: prints through Terminal.Out and answers through Terminal.Ask.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace StandIns
{
    static class Dialogs
    {
        /// <summary>
        /// Shows title, text and numbered buttons; the answer is a button's number or text.
        /// Returns the chosen button, or null when the answer is empty or names no button.
        /// </summary>
        public static async Task<string> Choose(string title, string message, params string[] buttons)
        {
            buttons = buttons.Where(b => b != null).ToArray();
            string text = string.Join("\n", new[] { title, message }.Where(t => !string.IsNullOrEmpty(t))
                .Concat(buttons.Select((b, i) => $"  {i + 1}) {b}")));
            string answer = (await Terminal.Ask(text))?.Trim();
            if (int.TryParse(answer, out int n) && n >= 1 && n <= buttons.Length)
                return buttons[n - 1];
            return buttons.FirstOrDefault(b => string.Equals(b, answer, StringComparison.OrdinalIgnoreCase));
        }
    }
}
