// Stand-in for Android itself: the launcher that starts the app's MainLauncher activity with its
// Intent, and the lifecycle Android drives (start, sleep, resume, back, and Appearing/Disappearing
// of the page on screen as pages are pushed and popped). Program.cs adds the screen and fingers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Xamarin.Forms;

namespace DroidHost
{
    public static class Launcher
    {
        static readonly HashSet<NavigationPage> hooked = new HashSet<NavigationPage>();
        static Page shown;

        /// <summary>Set when another page comes on screen; the terminal reprints and clears it.</summary>
        public static bool PageChanged;

        /// <summary>The app's own folder, which Android gives it as HOME.</summary>
        public static string Home => Path.GetFullPath(Environment.GetEnvironmentVariable("NORVOLOR_HOME") ?? "droid-home");

        /// <summary>
        /// Creates the activity marked MainLauncher, hands it ACTION_MAIN (or ACTION_SEND of the file
        /// after --share), calls OnCreate and shows the first page. Returns the activity.
        /// </summary>
        public static Activity Launch(string[] args)
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // The app's own folders exist from its install on, as on a phone.
            foreach (var folder in new[] { Environment.SpecialFolder.Personal, Environment.SpecialFolder.LocalApplicationData })
                Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create);
            Type main = typeof(NorvoLor.App).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var intent = new Intent(Intent.ActionMain);
            int share = Array.IndexOf(args, "--share");
            if (share >= 0)
            {
                // As a file manager shares a file: its content Uri, with the name a provider reports.
                string file = Path.GetFullPath(args[share + 1]);
                var uri = Android.Net.Uri.Parse(new Uri(file).AbsoluteUri + "?_display_name=" + Uri.EscapeDataString(Path.GetFileName(file)));
                intent = new Intent(Intent.ActionSend) { ClipData = ClipData.NewRawUri(Path.GetFileName(file), uri) };
            }
            var activity = (Activity)Activator.CreateInstance(main);
            activity.Intent = intent;
            activity.PerformCreate(null);
            Application app = Application.Current;
            app.ModalPushed += (s, e) => Track();
            app.ModalPopped += (s, e) => Track();
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Track(); };
            Track();
            return activity;
        }

        /// <summary>The page on screen: the top modal page or the main page, down to its current page.</summary>
        public static Page OnScreen()
        {
            Page main = Application.Current?.MainPage;
            Page page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            while (true)
            {
                if (page is NavigationPage nav && hooked.Add(nav))
                {
                    nav.Pushed += (s, e) => Track();
                    nav.Popped += (s, e) => Track();
                    nav.PoppedToRoot += (s, e) => Track();
                }
                if (page is IPageContainer<Page> container && container.CurrentPage != null)
                    page = container.CurrentPage;
                else
                    return page;
            }
        }

        static void Track()
        {
            Page now = OnScreen();
            if (now == shown)
                return;
            shown?.SendDisappearing();
            shown = now;
            now?.SendAppearing();
            PageChanged = true;
        }

        public static void Sleep()
        {
            shown?.SendDisappearing();
            Application.Current?.SendSleep();
        }

        public static void Resume()
        {
            Application.Current.SendResume();
            shown?.SendAppearing();
        }

        /// <summary>The back key: the page may take it, else the top page is popped; on the first page the app goes to the background.</summary>
        public static bool Back()
        {
            Page main = Application.Current.MainPage;
            Page modal = main.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    main.Navigation.PopModalAsync();
                return true;
            }
            if (main.SendBackButtonPressed())
                return true;
            Sleep();
            return false;
        }
    }
}
