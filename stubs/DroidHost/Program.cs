// Stand-in for the phone's screen and fingers: runs the app that Launcher starts, prints the page on
// screen as text (Screen.cs) and turns typed lines into taps, typing, long presses, pulls and the
// back key; a line typed while a dialog waits answers the dialog. The app's own console output goes
// to logcat.txt in its home, as Android's log would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StandIns;

namespace DroidHost
{
    public static class Program
    {
        static readonly Queue<(string text, TaskCompletionSource<string> answer)> asks = new Queue<(string, TaskCompletionSource<string>)>();
        static bool quit, dirty = true;

        public static int Main(string[] args)
        {
            Terminal.Out = Console.Out;
            Terminal.Ask = Ask;
            Directory.CreateDirectory(Launcher.Home);
            Console.SetOut(new StreamWriter(Path.Combine(Launcher.Home, "logcat.txt"), true) { AutoFlush = true });
            // The UI thread: what the app awaits on it comes back to it, as on Android.
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            MainThread.Post(() => Launcher.Launch(args));
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string typed = line;
                    MainThread.Post(() => Handle(typed));
                }
                MainThread.Post(() => quit = true);
            }) { IsBackground = true }.Start();
            while (!quit)
            {
                try
                {
                    MainThread.RunUntil(() => quit || (dirty || Launcher.PageChanged) && asks.Count == 0, TimeSpan.FromHours(1));
                    if (!quit && asks.Count == 0 && (dirty || Launcher.PageChanged))
                    {
                        dirty = Launcher.PageChanged = false;
                        Terminal.Out.Write(new Screen(Launcher.OnScreen()).Text);
                    }
                }
                catch (Exception e)
                {
                    // The app failed on the UI thread; on a phone it would close, here it carries on.
                    Console.WriteLine(e);
                    Terminal.Out.WriteLine($"! {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message} (logcat.txt has more)");
                }
            }
            return 0;
        }

        // A dialog's answer is the next line typed; dialogs opened together are answered in turn.
        static Task<string> Ask(string text)
        {
            var answer = new TaskCompletionSource<string>();
            MainThread.Post(() =>
            {
                asks.Enqueue((text, answer));
                if (asks.Count == 1)
                    Terminal.Out.WriteLine(text);
            });
            return answer.Task;
        }

        static void Handle(string line)
        {
            line = line.Trim();
            dirty = true;
            if (asks.Count > 0)
            {
                TaskCompletionSource<string> answer = asks.Dequeue().answer;
                if (asks.Count > 0)
                    Terminal.Out.WriteLine(asks.Peek().text);
                answer.SetResult(line);
                return;
            }
            string[] word = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string number = word.Length > 1 && word[0] is "hold" or "pull" ? word[1] : word.Length > 0 ? word[0] : "";
            // The finger lands on what is on screen now (a list may have been refilled since it was printed).
            Screen.Item item = int.TryParse(number, out int n) ? new Screen(Launcher.OnScreen()).Find(n) : null;
            switch (word.Length == 0 ? "" : word[0])
            {
                case "":
                    return;
                case "quit":
                    quit = true;
                    return;
                case "back":
                    if (Launcher.Back())
                        return;
                    Terminal.Out.WriteLine("(the app went to the background: `resume` brings it back, `quit` ends it)");
                    dirty = false;
                    return;
                case "sleep":
                    Launcher.Sleep();
                    Terminal.Out.WriteLine("(asleep: `resume` wakes the app)");
                    dirty = false;
                    return;
                case "resume":
                    Launcher.Resume();
                    return;
                case "hold" when item != null:
                    item.Hold();
                    return;
                case "pull" when item?.List != null:
                    item.List.IsRefreshing = true;
                    item.List.SendRefreshing();
                    return;
            }
            if (item != null && int.TryParse(word[0], out _))
            {
                if (word.Length > 1 && item.Type != null)
                    item.Type(word[1]);
                else if (word.Length == 1 && item.Tap != null)
                    item.Tap();
                else
                    Terminal.Out.WriteLine(item.Type != null ? $"(type: {n} text)" : item.List != null ? $"(pull {n})" : "(nothing happens)");
                return;
            }
            if (int.TryParse(number, out _))
                Terminal.Out.WriteLine($"(nothing numbered {number} on this page)");
            else
                Terminal.Out.WriteLine("? N (tap)  N text (type, pick)  hold N  pull N  back  sleep  resume  quit  (empty line reprints)");
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThread.Post(() => d(state));
        }
    }
}
