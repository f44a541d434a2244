using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorvoLor.Droid;
using StandIns;
using Xamarin.Forms;

namespace NorvoLor.Tests
{
    static class TestApp
    {
        /// <summary>
        /// A fresh home folder for the app, as a new install gets, with Forms started. Returns the
        /// app's Personal folder, where its settings, outbox and external storage live.
        /// </summary>
        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "norvolor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
        }

        /// <summary>
        /// Starts the app in home as Android does (MainActivity.OnCreate) and shows its hive list.
        /// Each dialog's text is added to asked and answered by answer.
        /// </summary>
        public static HiveList Launch(string home, List<string> asked, Func<string, string> answer)
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Terminal.Ask = text =>
            {
                lock (asked)
                    asked.Add(text);
                return Task.FromResult(answer(text));
            };
            MainThread.Clear();
            new MainActivity().PerformCreate(null);
            var list = (HiveList)((NavigationPage)Application.Current.MainPage).CurrentPage;
            list.SendAppearing();
            return list;
        }
    }
}
