using System;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(NorvoLor.Droid.PlatformAndroid))]
namespace NorvoLor.Droid
{
    /// <summary>
    /// The database lives in the app's private data folder, apart from the documents folder whose
    /// shared files the import clears.
    /// </summary>
    public class PlatformAndroid : IPlatform
    {
        public string DatabasePath
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                return Path.Combine(folder, "NorvoLor.db3");
            }
        }
    }
}
