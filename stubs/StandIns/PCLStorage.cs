// Stand-in for PCLStorage: folders and files on the real file system; LocalStorage is the app's
// local data folder. As the plug-in does, the async calls do their work off the caller's thread.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { ReplaceExisting = 1, OpenIfExists = 3 }

    public interface IFile
    {
        string Path { get; }
    }

    public interface IFolder
    {
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default);
    }

    public static class FileExtensions
    {
        public static Task WriteAllTextAsync(this IFile file, string contents) => File.WriteAllTextAsync(file.Path, contents);
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public IFolder LocalStorage => new Entry(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));

        public Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default)
            => Task.Run<IFolder>(() => Directory.Exists(path) ? new Entry(path) : null);

        class Entry : IFolder, IFile
        {
            public Entry(string path) { Path = path; }
            public string Path { get; }

            /// <summary>
            /// The cancellation token is never read here or in CreateFileAsync, so a cancelled call
            /// still runs, unlike the plug-in.
            /// </summary>
            public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default) => Task.Run<IFolder>(() =>
            {
                string path = System.IO.Path.Combine(Path, desiredName);
                if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
                    Directory.Delete(path, true);
                Directory.CreateDirectory(path);
                return new Entry(path);
            });

            public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default) => Task.Run<IFile>(() =>
            {
                string path = System.IO.Path.Combine(Path, desiredName);
                if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
                    File.WriteAllBytes(path, new byte[0]);
                return new Entry(path);
            });
        }
    }
}
