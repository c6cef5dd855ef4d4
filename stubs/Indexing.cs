// Stand-ins for the application's indexing framework, outside code that would outgrow its callers:
// the indexing manager base, the task scheduler and the tasks that scan files into the library and
// change its entries. Tasks really run, in the background and one at a time, and report their end
// to the manager that started them; a task removed from the scheduler stops and ends as well.
namespace Olymp.IndexingManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ellemex.FileScannerLib;
    using Ellemex.Framework.MediaLibrary;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;

    public abstract class Task
    {
        protected Task(LibraryAdapter libraryAdapter)
        {
            this.LibraryAdapter = libraryAdapter;
        }

        public LibraryAdapter LibraryAdapter { get; private set; }

        /// <summary>
        /// Gets whether the task was removed from its scheduler; a running task then stops.
        /// </summary>
        public bool IsCancelled { get; internal set; }

        internal IndexingManagerBase Owner { get; set; }

        protected internal abstract void Execute();
    }

    /// <summary>
    /// A task that works on one drive.
    /// </summary>
    public abstract class ScanningTask : Task
    {
        protected ScanningTask(LibraryAdapter libraryAdapter, Drive drive) : base(libraryAdapter)
        {
            this.Drive = drive;
        }

        public Drive Drive { get; private set; }
    }

    /// <summary>
    /// Runs its tasks one at a time on the library's thread, after the work queued before them.
    /// </summary>
    public sealed class TaskScheduler
    {
        private readonly List<Task> tasks = new List<Task>();

        private readonly Action<Action> post;

        internal TaskScheduler(Action<Action> post)
        {
            this.post = post;
        }

        /// <summary>
        /// Gets the tasks that are queued or running.
        /// </summary>
        public IEnumerable<Task> ActiveTasks
        {
            get
            {
                lock (this.tasks)
                {
                    return this.tasks.ToList();
                }
            }
        }

        public void Add(Task task)
        {
            lock (this.tasks)
            {
                this.tasks.Add(task);
            }
            this.post(() => this.Run(task));
        }

        /// <summary>
        /// Stops the task; it ends at once where it has not started.
        /// </summary>
        public void Remove(Task task)
        {
            task.IsCancelled = true;
        }

        private void Run(Task task)
        {
            try
            {
                if (!task.IsCancelled)
                {
                    task.Execute();
                }
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }
            lock (this.tasks)
            {
                this.tasks.Remove(task);
            }
            if (task.Owner != null)
            {
                task.Owner.Complete(task);
            }
        }
    }

    public abstract class IndexingManagerBase
    {
        private readonly FileScannerSettings fileScannerSettings = new FileScannerSettings();

        protected IndexingManagerBase()
        {
        }

        /// <summary>
        /// Gets the tasks that this manager started and that have not ended.
        /// </summary>
        public IEnumerable<Task> ActiveTasks
        {
            get { return this.LibraryAdapter.TaskScheduler.ActiveTasks.Where(task => task.Owner == this); }
        }

        protected abstract LibraryAdapter LibraryAdapter { get; }

        protected FileScannerSettings FileScannerSettings
        {
            get { return this.fileScannerSettings; }
        }

        public abstract void StartScanning();

        /// <summary>
        /// Stops every task of this manager.
        /// </summary>
        public virtual void StopScanning()
        {
            foreach (Task task in this.ActiveTasks)
            {
                this.LibraryAdapter.TaskScheduler.Remove(task);
            }
        }

        protected void StartTask(Task task)
        {
            task.Owner = this;
            this.LibraryAdapter.TaskScheduler.Add(task);
        }

        protected virtual void OnTaskCompleted(Task task)
        {
        }

        internal void Complete(Task task)
        {
            this.OnTaskCompleted(task);
        }
    }

    /// <summary>
    /// Names a file of a drive, and for a rename the old name too.
    /// </summary>
    public sealed class FileUpdateInfo
    {
        public FileUpdateInfo(Drive drive, Uri uri) : this(drive, uri, null)
        {
        }

        public FileUpdateInfo(Drive drive, Uri uri, Uri oldUri)
        {
            this.Uri = uri;
            this.OldUri = oldUri;
        }

        public Uri Uri { get; private set; }

        public Uri OldUri { get; private set; }
    }

    /// <summary>
    /// Drops the library's entries of local files that are gone.
    /// </summary>
    public sealed class CleanupTask : Task
    {
        private readonly FileSystem fileSystem;

        public CleanupTask(LibraryAdapter libraryAdapter, FileSystem fileSystem) : base(libraryAdapter)
        {
            this.fileSystem = fileSystem;
        }

        protected internal override void Execute()
        {
            foreach (Drive drive in this.LibraryAdapter.Library.Drives)
            {
                foreach (Uri file in drive.Files.Where(file => file.IsFile && !this.fileSystem.FileExists(file)))
                {
                    drive.RemoveFile(file);
                }
            }
        }
    }

    /// <summary>
    /// Adds the media files that exist and drops those that are gone.
    /// </summary>
    public sealed class UpdateFilesTask : ScanningTask
    {
        private readonly FileSystem fileSystem;

        private readonly List<FileUpdateInfo> files;

        private readonly FileScannerSettings settings;

        public UpdateFilesTask(LibraryAdapter libraryAdapter, FileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files, FileScannerSettings settings) : base(libraryAdapter, drive)
        {
            this.fileSystem = fileSystem;
            this.files = files.ToList();
            this.settings = settings;
        }

        protected internal override void Execute()
        {
            foreach (FileUpdateInfo file in this.files)
            {
                if (this.settings.IsMediaFile(file.Uri) && this.fileSystem.FileExists(file.Uri))
                {
                    this.Drive.AddFile(file.Uri);
                }
                else
                {
                    this.Drive.RemoveFile(file.Uri);
                }
            }
        }
    }

    /// <summary>
    /// Extracts the thumbnails of a drive's files in chunks; no thumbnails are rendered here.
    /// </summary>
    public sealed class ThumbnailExtractionTask : ScanningTask
    {
        public ThumbnailExtractionTask(LibraryAdapter libraryAdapter, FileSystem fileSystem, Drive drive, int chunkSize, bool extractThumbnails) : base(libraryAdapter, drive)
        {
        }

        protected internal override void Execute()
        {
        }
    }

    public sealed class RenameEntriesTask : ScanningTask
    {
        private readonly List<FileUpdateInfo> files;

        public RenameEntriesTask(LibraryAdapter libraryAdapter, FileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files) : base(libraryAdapter, drive)
        {
            this.files = files.ToList();
        }

        protected internal override void Execute()
        {
            foreach (FileUpdateInfo file in this.files)
            {
                this.Drive.RemoveFile(file.OldUri);
                this.Drive.AddFile(file.Uri);
            }
        }
    }

    public sealed class DeleteEntriesTask : ScanningTask
    {
        private readonly List<FileUpdateInfo> files;

        public DeleteEntriesTask(LibraryAdapter libraryAdapter, FileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files) : base(libraryAdapter, drive)
        {
            this.files = files.ToList();
        }

        protected internal override void Execute()
        {
            foreach (FileUpdateInfo file in this.files)
            {
                this.Drive.RemoveFile(file.Uri);
            }
        }
    }
}

namespace Ellemex.FileScannerLib
{
    using System;
    using System.Linq;
    using Ellemex.Framework.MediaLibrary;
    using Ellemex.Framework.SmmBasics;
    using Olymp.IndexingManager;
    using Olymp.Sdk.Properties;

    /// <summary>
    /// What the scanners index: media files by their extension.
    /// </summary>
    public sealed class FileScannerSettings
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public bool IsMediaFile(Uri file)
        {
            string path = Uri.UnescapeDataString(file.AbsolutePath);
            return path.IsAudio() || path.IsVideo() || ImageExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Adds the media files at or below its root folder to its drive.
    /// </summary>
    public class FileScannerTask : ScanningTask
    {
        private readonly FileSystem fileSystem;

        private readonly FileScannerSettings settings;

        public FileScannerTask(LibraryAdapter libraryAdapter, Drive drive, Uri rootFolder, GenericFileSystem fileSystem, FileScannerSettings settings) : base(libraryAdapter, drive)
        {
            this.RootFolder = rootFolder;
            this.fileSystem = fileSystem;
            this.settings = settings;
        }

        /// <summary>
        /// Gets the folders scanned on a device that has no index folders of its own.
        /// </summary>
        public static string[] Whitelist
        {
            get { return CommonSettings.Instance.DeviceScannerWhitelist.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public Uri RootFolder { get; private set; }

        protected internal override void Execute()
        {
            foreach (Uri file in this.fileSystem.EnumerateFiles(this.RootFolder))
            {
                if (this.IsCancelled)
                {
                    return;
                }
                if (this.settings.IsMediaFile(file))
                {
                    this.Drive.AddFile(file);
                }
            }
        }
    }
}
