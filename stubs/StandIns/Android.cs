// Stand-in for Xamarin.Android (Mono.Android): only the members the app's files call. The
// activity is driven by stubs/DroidHost, which plays Android; the screen is a phone-sized one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }
        public string[] Categories { get; set; }
        public string[] DataMimeTypes { get; set; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; } = new Intent(Intent.ActionMain);
        public Android.Views.Window Window { get; } = new Android.Views.Window();

        /// <summary>What Android does to create the activity: the host calls it.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        // The user grants every permission; the answer arrives on the main thread, as on a phone.
        public void RequestPermissions(string[] permissions, int requestCode)
            => MainThread.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }
    }

    public class ActivityManager { }
}

namespace Android.Content
{
    public class Context
    {
        // An installed app has its own files folders.
        public Context()
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create);
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create);
        }

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        public Intent(string action) { Action = action; }
        public string Action { get; set; }
        public ClipData ClipData { get; set; }
    }

    public class ClipData
    {
        readonly List<Item> items = new List<Item>();

        public static ClipData NewRawUri(string label, Android.Net.Uri uri) => new ClipData { items = { new Item(uri) } };
        public Item GetItemAt(int index) => items[index];

        public class Item
        {
            public Item(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
        }
    }

    public class ContentResolver
    {
        /// <summary>
        /// Any scheme is opened as a local file at the URI's path, whereas Android resolves content
        /// URIs through their provider.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class Resources
    {
        // A 1080x1920 phone at 420 dpi; the ids are those of the two system bar heights.
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 2.625f };

        public int GetIdentifier(string name, string defType, string defPackage)
            => defType == "dimen" && defPackage == "android" ? Array.IndexOf(new[] { "status_bar_height", "navigation_bar_height" }, name) + 1 : 0;

        /// <summary>
        /// An unknown id throws ArgumentException, while Android throws
        /// Resources.NotFoundException.
        /// </summary>
        public int GetDimensionPixelSize(int id) => id == 1 ? 63 : id == 2 ? 126 : throw new ArgumentException("resource " + id);
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly System.Uri uri;
        Uri(string uriString) { uri = new System.Uri(uriString); }

        /// <summary>
        /// System.Uri throws on a string it cannot parse, such as a relative one, whereas Android's
        /// Uri.Parse accepts any string without checking.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(uriString);
        public string Path => uri.LocalPath;

        public string GetQueryParameter(string key)
            => uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
                .Where(p => System.Uri.UnescapeDataString(p[0]) == key)
                .Select(p => p.Length > 1 ? System.Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "").FirstOrDefault();

        public override string ToString() => uri.ToString();
    }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at P (28); on Android this is the running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Environment
    {
        // The phone's shared storage: a folder in the app's home.
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create), "sdcard");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128 }

    public class Window
    {
        /// <summary>
        /// Both flag methods do nothing, so KeepScreenOn has no effect here.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags) { }
        public void ClearFlags(WindowManagerFlags flags) { }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

// PhotoResizer.cs names these namespaces in its usings and calls nothing in them.
namespace Android.Locations { class NamespaceOnly { } }
namespace Android.Widget { class NamespaceOnly { } }
namespace Java.Util { class NamespaceOnly { } }
