// Stand-in for Akavache: a keyed store (one file per key) in the app's home; Invalidate and
// InvalidateAll empty it.
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<Unit> Invalidate(string key);
        IObservable<Unit> InvalidateAll();
    }

    public static class BlobCache
    {
        public static string ApplicationName { get; set; }
        public static IBlobCache LocalMachine { get; } = new Store();

        class Store : IBlobCache
        {
            static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "BlobCache", ApplicationName ?? "");

            public IObservable<Unit> Invalidate(string key)
            {
                string path = Path.Combine(Folder, Convert.ToHexString(Encoding.UTF8.GetBytes(key)));
                if (File.Exists(path))
                    File.Delete(path);
                return Observable.Return(Unit.Default);
            }

            public IObservable<Unit> InvalidateAll()
            {
                if (Directory.Exists(Folder))
                    Directory.Delete(Folder, true);
                return Observable.Return(Unit.Default);
            }
        }
    }
}
