// Stand-ins for the application's media library, outside code that would outgrow its callers: the
// device library with its drives, folders and files, the adapter that runs work on the library's
// thread and holds its task scheduler, path helpers, the volume descriptor, the volume-to-folder
// mapper and the file systems that scanners read through. The example and the tests read the
// library back through MediaLibraries.DeviceLibrary.Library.
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Olymp.IndexingManager;

    public static class MediaFileExtensions
    {
        private static readonly string[] VideoExtensions = { ".mp4", ".avi", ".wmv", ".mov", ".mkv", ".m4v", ".mpg" };

        private static readonly string[] AudioExtensions = { ".mp3", ".wma", ".m4a", ".wav", ".aac", ".flac", ".ogg" };

        public static bool IsVideo(this string path)
        {
            return VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsAudio(this string path)
        {
            return AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Identifies a volume by its name, whatever device URI it is reached under.
    /// </summary>
    public sealed class VolumeDescriptor
    {
        private readonly string volumeName;

        private VolumeDescriptor(string volumeName)
        {
            this.volumeName = volumeName;
        }

        /// <summary>
        /// The descriptor of the volume of a drive name (scheme://host/volume/).
        /// </summary>
        public static VolumeDescriptor TryFromDriveName(string driveName)
        {
            string[] segments = new Uri(driveName).Segments;
            return new VolumeDescriptor(segments.Length > 1 ? Uri.UnescapeDataString(segments[1].TrimEnd('/')) : string.Empty);
        }

        public string Serialize()
        {
            return this.volumeName;
        }
    }

    /// <summary>
    /// A folder of a drive, named by its path relative to the drive ("" for the root).
    /// </summary>
    public sealed class Folder
    {
        internal Folder(Drive drive, string name)
        {
            this.Drive = drive;
            this.Name = name;
        }

        public Drive Drive { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Deletes the folder's own files from the library.
        /// </summary>
        public static void DeleteFolder(MediaLibrary mediaLibrary, Folder folder)
        {
            foreach (Uri file in folder.Drive.Files.Where(file => folder.Drive.GetFolderName(file) == folder.Name))
            {
                folder.Drive.RemoveFile(file);
            }
        }
    }

    /// <summary>
    /// A drive of the library: one volume of a device, with the files indexed on it.
    /// </summary>
    public sealed class Drive
    {
        private readonly ConcurrentDictionary<Uri, bool> files = new ConcurrentDictionary<Uri, bool>();

        internal Drive(string driveName)
        {
            this.DriveName = driveName;
        }

        public string DriveName { get; private set; }

        public bool IsSlowDevice { get; set; }

        public IEnumerable<Uri> Files
        {
            get { return this.files.Keys.OrderBy(file => file.AbsoluteUri, StringComparer.Ordinal).ToList(); }
        }

        public void AddFile(Uri file)
        {
            this.files[file] = true;
        }

        public void RemoveFile(Uri file)
        {
            bool value;
            this.files.TryRemove(file, out value);
        }

        /// <summary>
        /// The folders that hold files, at or below the folder name.
        /// </summary>
        public IEnumerable<Folder> GetFoldersRecursive(string folderName)
        {
            return this.Files.Select(this.GetFolderName).Distinct().Where(name => name.StartsWith(folderName, StringComparison.OrdinalIgnoreCase)).Select(name => new Folder(this, name));
        }

        internal string GetFolderName(Uri file)
        {
            return LibraryPathHelper.GetFolderNamePart(this.DriveName, new Uri(file, "."));
        }
    }

    public sealed class MediaLibrary
    {
        private readonly ConcurrentDictionary<string, Drive> drives = new ConcurrentDictionary<string, Drive>(StringComparer.OrdinalIgnoreCase);

        static MediaLibrary()
        {
            DefaultLibraryFolder = Path.Combine(Path.GetTempPath(), "EllemexLibrary");
        }

        internal MediaLibrary(string fileName)
        {
            this.FileName = fileName;
        }

        /// <summary>
        /// Gets or sets the folder of the libraries and of DevicesSettings.xml.
        /// </summary>
        public static string DefaultLibraryFolder { get; set; }

        public string FileName { get; private set; }

        public IEnumerable<Drive> Drives
        {
            get { return this.drives.Values.ToList(); }
        }

        public Drive ForceDrive(string driveName, bool isRemote)
        {
            return this.drives.GetOrAdd(driveName, name => new Drive(name));
        }

        public Drive FindConnectedDrive(string driveName)
        {
            Drive drive;
            return this.drives.TryGetValue(driveName, out drive) ? drive : null;
        }

        /// <summary>
        /// Writes the library's files, one URI a line, to its file in the library folder.
        /// </summary>
        public void Save(bool force)
        {
            Directory.CreateDirectory(DefaultLibraryFolder);
            File.WriteAllLines(Path.Combine(DefaultLibraryFolder, this.FileName), this.Drives.SelectMany(drive => drive.Files).Select(file => file.AbsoluteUri));
        }
    }

    /// <summary>
    /// Runs work on the library's own thread, one piece at a time, and holds the library's tasks.
    /// </summary>
    public sealed class LibraryAdapter
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        private readonly Thread thread;

        internal LibraryAdapter(MediaLibrary library)
        {
            this.Library = library;
            this.TaskScheduler = new TaskScheduler(action => this.work.Add(action));
            this.thread = new Thread(() =>
            {
                foreach (Action action in this.work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public MediaLibrary Library { get; private set; }

        public TaskScheduler TaskScheduler { get; private set; }

        /// <summary>
        /// Gets how often the thumbnails of the library were upgraded.
        /// </summary>
        public int ThumbnailUpgradeCount { get; private set; }

        /// <summary>
        /// Runs the action on the library's thread and waits for it.
        /// </summary>
        public void Invoke(Action action, DispatcherPriority priority)
        {
            if (Thread.CurrentThread == this.thread)
            {
                action();
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Exception error = null;
                this.work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        error = exception;
                    }
                    done.Set();
                });
                done.Wait();
                if (error != null)
                {
                    throw new InvalidOperationException("The library's work failed.", error);
                }
            }
        }

        /// <summary>
        /// Queues the action on the library's thread; a failure is traced.
        /// </summary>
        public void BeginInvoke(Action<MediaLibrary> action)
        {
            this.work.Add(() =>
            {
                try
                {
                    action(this.Library);
                }
                catch (Exception exception)
                {
                    MHStackTrace.Instance.Trace(exception);
                }
            });
        }

        /// <summary>
        /// Waits until the work queued so far has run.
        /// </summary>
        public void Flush()
        {
            this.Invoke(() => { }, DispatcherPriority.Normal);
        }

        public void SmmThumbnailUpgrade(object thumbnailProvider)
        {
            this.ThumbnailUpgradeCount++;
        }
    }
}

namespace Ellemex.MediaLibrary
{
    using Ellemex.Framework.MediaLibrary;

    public static class MediaLibraries
    {
        private static readonly LibraryAdapter deviceLibrary = new LibraryAdapter(new MediaLibrary("DeviceLibrary.txt"));

        public static LibraryAdapter DeviceLibrary
        {
            get { return deviceLibrary; }
        }
    }

    public static class SmmComponents
    {
        private static readonly object globalThumbnailProvider = new object();

        /// <summary>
        /// Gets the thumbnail provider; thumbnails are not rendered here.
        /// </summary>
        public static object GlobalThumbnailProvider
        {
            get { return globalThumbnailProvider; }
        }
    }
}

namespace Ellemex.Framework.MediaLibrary.Helper
{
    using System;

    public static class LibraryPathHelper
    {
        /// <summary>
        /// The drive name of a device URI, its volume's root scheme://host/volume/, or "" where the
        /// URI names no volume.
        /// </summary>
        public static string GetDriveNamePart(Uri uri)
        {
            string[] segments = uri.Segments;
            return segments.Length > 1 ? uri.GetLeftPart(UriPartial.Authority) + "/" + segments[1].TrimEnd('/') + "/" : string.Empty;
        }

        /// <summary>
        /// The folder's path below the drive, unescaped, ending in '/' ("" for the drive's root).
        /// </summary>
        public static string GetFolderNamePart(string driveName, Uri folderUri)
        {
            string folder = folderUri.AbsoluteUri.TrimEnd('/') + "/";
            return folder.Length > driveName.Length ? Uri.UnescapeDataString(folder.Substring(driveName.Length)) : string.Empty;
        }
    }
}

namespace Ellemex.Framework.SmmBasics
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using DeviceConnectorLib;
    using NMCoFoundationLib;
    using NMDataServicesLib;

    public static class VolumeIdPathMapper
    {
        /// <summary>
        /// The file URI of the folder behind a volume.
        /// </summary>
        public static Uri TranslateToFileUri(Uri volumeUri)
        {
            return new Uri(FolderDeviceConnector.GetLocalPath(volumeUri).TrimEnd('/') + "/");
        }
    }

    public abstract class FileSystem
    {
        public abstract bool FileExists(Uri file);

        /// <summary>
        /// The files at or below a folder, or none where the folder does not exist.
        /// </summary>
        public abstract IEnumerable<Uri> EnumerateFiles(Uri folder);
    }

    /// <summary>
    /// Device URIs through the device connector, file URIs on disk.
    /// </summary>
    public sealed class GenericFileSystem : FileSystem
    {
        private static readonly GenericFileSystem instance = new GenericFileSystem();

        public static GenericFileSystem Instance
        {
            get { return instance; }
        }

        public override bool FileExists(Uri file)
        {
            if (file.IsFile)
            {
                return File.Exists(file.LocalPath);
            }
            INMDSDirEntryBasicInfo entry = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(file);
            if (entry == null)
            {
                return false;
            }
            bool exists = (entry.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_ActualFile) != 0;
            Marshal.ReleaseComObject(entry);
            return exists;
        }

        public override IEnumerable<Uri> EnumerateFiles(Uri folder)
        {
            if (folder.IsFile)
            {
                return LocalFileSystem.Instance.EnumerateFiles(folder);
            }
            List<Uri> files = new List<Uri>();
            INMDSDirectory directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(folder);
            if (directory != null)
            {
                this.Collect(directory, files);
            }
            return files;
        }

        private void Collect(INMDSDirectory directory, List<Uri> files)
        {
            INMCFStringEnumerator children = directory.EnumChildrenIds(0);
            while (children.MoveNext())
            {
                string id = children.GetCurrent();
                INMDSDirectory child = UriAccessFactory.GetAccessorForId<INMDSDirectory>(directory, id);
                if (child != null)
                {
                    this.Collect(child, files);
                    continue;
                }
                INMDSDirEntrySourceInfo source = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, id);
                files.Add(new Uri(source.GetUri()));
                Marshal.ReleaseComObject(source);
            }
            Marshal.ReleaseComObject(children);
            Marshal.ReleaseComObject(directory);
        }
    }

    /// <summary>
    /// File URIs on disk only; it knows nothing of other URIs.
    /// </summary>
    public sealed class LocalFileSystem : FileSystem
    {
        private static readonly LocalFileSystem instance = new LocalFileSystem();

        public static LocalFileSystem Instance
        {
            get { return instance; }
        }

        public override bool FileExists(Uri file)
        {
            return file.IsFile && File.Exists(file.LocalPath);
        }

        public override IEnumerable<Uri> EnumerateFiles(Uri folder)
        {
            return folder.IsFile && Directory.Exists(folder.LocalPath)
                ? Directory.EnumerateFiles(folder.LocalPath, "*", SearchOption.AllDirectories).Select(path => new Uri(path)).ToList()
                : new List<Uri>();
        }
    }
}
