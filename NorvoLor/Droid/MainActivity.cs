/*
 * Starts the Android app. It initializes the plugins it uses, records the screen size in App's
 * static fields, and asks for location and storage permissions on Android 6.0 and later. When the
 * app is launched by sharing a gzip or binary file, it saves that file and hands it to the App
 * before the App is loaded. Permission answers come back through OnRequestPermissionsResult, which
 * passes them to the permissions plugin.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Plugin.Permissions;
using Acr.UserDialogs;
using Android.Content;
using Plugin.CurrentActivity;
using Akavache;
using OxyPlot.Xamarin.Forms.Platform.Android;
using System.IO;
using System;
using System.IO.Compression;

namespace NorvoLor.Droid
{
    [Activity(Label = "NorvoLor", MainLauncher = true, Icon = "@drawable/AndroidIcon", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, Theme = "@android:style/Theme.Holo.Light" )]
	[IntentFilter(new[] { global::Android.Content.Intent.ActionSend },
    Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
    DataMimeTypes = new[] { "application/x-gzip", "application/gzip", "application/octet-stream" })]
	public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			CrossCurrentActivity.Current.Init(this, bundle);
			Xamarin.Forms.Forms.Init(this, bundle);
			PlotViewRenderer.Init();
			// UserDialogs receives a lambda, so Forms.Context is read when a dialog is shown,
			// after Forms.Init above has set it.
			UserDialogs.Init(() => Xamarin.Forms.Forms.Context as Activity);
			BlobCache.ApplicationName = "norvolor";
            App.SetScanner(new DroidTooth());
			// The App is created here rather than inside LoadApplication so that an incoming file
			// can be attached to it first. The static screen values are set after construction but
			// before the app is loaded.
			App app = new App();
			App.ScreenWidth = Resources.DisplayMetrics.WidthPixels;
			App.ScreenHeight = Resources.DisplayMetrics.HeightPixels;
			// The cast truncates the density, so 2.625 becomes 2. Other code divides pixel sizes
			// by this value to get layout units.
			App.ScreenDensity = (int)Resources.DisplayMetrics.Density;

			int resourceId = Resources.GetIdentifier("status_bar_height", "dimen", "android");

			if (resourceId > 0)
			{
				// GetDimensionPixelSize already returns pixels, like HeightPixels.
				App.ScreenHeight -= Resources.GetDimensionPixelSize(resourceId);
			}


			// Subtracting both bars leaves the screen height less the status and navigation bars;
			// for example, 1920 − 63 − 126 = 1731.
			resourceId = Resources.GetIdentifier("navigation_bar_height", "dimen", "android");

			if (resourceId > 0)
			{
				App.ScreenHeight -= Resources.GetDimensionPixelSize(resourceId);
			}

			// Runtime permission requests exist from API 23 onward; earlier versions grant the
			// manifest permissions at install. Request code 0 reaches the handler below unchanged.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
			{
				string[] permissions = {
					Android.Manifest.Permission.AccessCoarseLocation,
					Android.Manifest.Permission.AccessFineLocation,
					Android.Manifest.Permission.ReadExternalStorage,
					Android.Manifest.Permission.WriteExternalStorage
				};
				RequestPermissions(permissions, 0);
			}
			{
				try
				{
					// Handles an archive shared through ACTION_SEND, matching the intent filter
					// above; the first ClipData item is read.
					if (this.Intent.Action == Intent.ActionSend)
					{
                        ClipData.Item it = this.Intent.ClipData.GetItemAt(0);
						using Stream inputstream = ContentResolver.OpenInputStream(it.Uri);
						MemoryStream response = new MemoryStream();
						inputstream.CopyTo(response);
						string downloadsDirectoryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

						// Only the name part of the _display_name query value is kept, so any
						// directory parts are dropped. An empty, "." or ".." name falls back to a
						// fixed name, which a later share with the same fallback overwrites.
						string filenameInit = Path.GetFileName(it.Uri.GetQueryParameter("_display_name") ?? string.Empty);
						if (string.IsNullOrEmpty(filenameInit) || filenameInit == "." || filenameInit == "..")
						{
							filenameInit = "db_sending_temp.gz";
						}
						string filename = Path.Combine(downloadsDirectoryPath, filenameInit);

						File.WriteAllBytes(filename, response.ToArray());

						IncomingFile incFile = new IncomingFile();
						incFile.Name = filenameInit;
						incFile.ImportFilePath = filename;
						// The same bytes are kept both as a saved file path and as UTF-8 text for
						// the App to use.
						incFile.Content = System.Text.Encoding.UTF8.GetString(response.ToArray());
						app.IncomingFile = incFile;
					}

				}
				catch (Exception e)
				{
					// A missing ClipData, an unreadable Uri or a failed write ends up here. The
					// app still loads below, just without an incoming file.
					Console.WriteLine(e);
					DialogService.ShowError("The shared file could not be read");
				}
		
			}

			LoadApplication(app);
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			// Forwards the result to Plugin.Permissions so its pending permission requests
			// complete.
			PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			Console.WriteLine("OnRequestPermissionsResult()");
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
