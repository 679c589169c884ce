namespace Lanrilin.Common.Utilities.FileDirectoryWatcher
{
    public delegate void FileSystemEvent(FileSystemEventArgsEdxtended e);

    /// <summary>
    /// Watches a folder and raises Change once per created or changed path.
    /// </summary>
    public interface IDirectoryMonitor
    {
        event FileSystemEvent Change;

        void Start();
    }
}
