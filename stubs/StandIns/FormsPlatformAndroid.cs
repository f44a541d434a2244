// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init puts a platform-services stand-in into
// Device.PlatformServices and what Application needs into DependencyService, and shows
// Page.DisplayAlert/DisplayActionSheet through StandIns.Terminal; FormsApplicationActivity.
// LoadApplication starts the app and keeps it for the terminal host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIns;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object dialogs = new object();

        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDeserializer, PropertyStore>();

            MessagingCenter.Unsubscribe<Page, AlertArguments>(dialogs, "Xamarin.SendAlert");
            MessagingCenter.Subscribe<Page, AlertArguments>(dialogs, "Xamarin.SendAlert", async (page, a) =>
                a.SetResult(await Dialogs.Choose(a.Title, a.Message, a.Accept, a.Cancel) == a.Accept));
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(dialogs, "Xamarin.ShowActionSheet");
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(dialogs, "Xamarin.ShowActionSheet", async (page, a) =>
                a.SetResult(await Dialogs.Choose(a.Title, null, a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).ToArray()) ?? a.Cancel));
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !MainThread.IsMainThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// In this stub the theme is always Light, while Android reports the phone's light or
            /// dark setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                void Tick()
                {
                    if (callback())
                        MainThread.Post(Tick, interval);
                }
                MainThread.Post(Tick, interval);
            }

            public Ticker CreateTicker() => new MainThreadTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            public Color GetNamedColor(string name) => Color.Default;

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
                => size switch { NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Large => 22, NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Header => 96, NamedSize.Caption => 12, _ => 16 };

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
                => await new HttpClient().GetStreamAsync(uri, cancellationToken);

            /// <summary>
            /// In this stub this always throws NotSupportedException, while Android hands back the
            /// app's isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// In this stub the address is only printed, while Android opens it in another app.
            /// </summary>
            public void OpenUriAction(Uri uri) => Terminal.Out.WriteLine($"[open] {uri}");
            public void QuitApplication() => Terminal.Out.WriteLine("[quit]");
            /// <summary>
            /// In this stub every view measures at most 100 wide and 20 high, while Android
            /// measures the native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(Math.Min(widthConstraint, 100), 20));
        }

        class MainThreadTicker : Ticker
        {
            bool enabled;

            protected override void EnableTimer()
            {
                enabled = true;
                MainThread.Post(Tick, TimeSpan.FromMilliseconds(16));
            }

            protected override void DisableTimer() => enabled = false;

            void Tick()
            {
                if (!enabled)
                    return;
                SendSignals(16);
                MainThread.Post(Tick, TimeSpan.FromMilliseconds(16));
            }
        }

        class PhoneInfo : DeviceInfo
        {
            /// <summary>
            /// The screen is a fixed 1080 by 1920 at scale 2.625, so the scaled size is about 411.4
            /// by 731.4. Android reads these values from the real display.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);
            public override double ScalingFactor => 2.625;
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// This stub gives an empty dictionary, so the Device.Styles entries that Android
            /// supplies are missing.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        // Application.Properties, kept for the life of the process.
        class PropertyStore : IDeserializer
        {
            static IDictionary<string, object> saved = new Dictionary<string, object>();
            public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(saved));
            public Task SerializePropertiesAsync(IDictionary<string, object> properties) { saved = new Dictionary<string, object>(properties); return Task.CompletedTask; }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        /// <summary>The application the activity loaded, for the terminal host.</summary>
        public static Application Application { get; private set; }

        public void LoadApplication(Application application)
        {
            Application = application;
            Xamarin.Forms.Application.Current = application;
            // A page that appears has a screen, so its pending alerts and action sheets go out.
            application.PageAppearing += (sender, page) => page.IsPlatformEnabled = true;
            application.SendStart();
        }
    }
}
