// Stand-in for the wifi phone server and its devices (the phone application's server cannot be
// had here): a host part that the example and the tests drive. They announce devices, storages and
// departures through AirBurnServer; each storage keeps its files in a folder, and transfers run in
// the background, reporting the way the wifi device item reads them.
namespace Olymp.Sdk.Helper
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public enum TransferState
    {
        Transferred
    }

    public class TransferStateChangedEventArgs : EventArgs
    {
        public TransferState State { get; set; }

        public bool Succeeded { get; set; }
    }

    public class AirBurnDeviceChangedEventArgs : EventArgs
    {
        public AirBurnDevice OldDevice { get; set; }

        public AirBurnDevice NewDevice { get; set; }

        public Storage Storage { get; set; }
    }

    /// <summary>
    /// A dictionary that transfers change in the background while the device item reads it.
    /// </summary>
    public class TransferDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        public bool Remove(TKey key)
        {
            TValue value;
            return this.TryRemove(key, out value);
        }
    }

    /// <summary>
    /// A running transfer: a "file" read into a PC path, or a write of a content type from one.
    /// </summary>
    public class DataTransfer
    {
        public string ContentType { get; set; }

        public string Path { get; set; }

        public long Size { get; set; }

        public long Position { get; set; }

        internal bool IsCancelled { get; set; }
    }

    /// <summary>
    /// One storage of a wifi device, kept in a folder.
    /// </summary>
    public class Storage
    {
        public Storage(string name, string folder, long capacity)
        {
            this.Name = name;
            this.Folder = folder;
            this.Capacity = capacity;
            this.Free = capacity;
            Directory.CreateDirectory(folder);
        }

        public string Name { get; private set; }

        public string Folder { get; private set; }

        public long Capacity { get; set; }

        public long Free { get; set; }

        public long AudioSize { get; set; }

        public long AudioNumber { get; set; }

        public long PhotoSize { get; set; }

        public long PhotoNumber { get; set; }

        public long VideoSize { get; set; }

        public long VideoNumber { get; set; }
    }

    /// <summary>
    /// The wifi phone server: it announces devices, their storages and their departure.
    /// </summary>
    public sealed class AirBurnServer
    {
        private static readonly AirBurnServer instance = new AirBurnServer();

        private readonly ConcurrentDictionary<string, AirBurnDevice> devices = new ConcurrentDictionary<string, AirBurnDevice>();

        private AirBurnServer()
        {
        }

        public event EventHandler<AirBurnDeviceChangedEventArgs> DeviceChanged;

        public static AirBurnServer Instance
        {
            get { return instance; }
        }

        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            this.IsInitialized = true;
        }

        /// <summary>
        /// Announces a device that has come.
        /// </summary>
        public void AnnounceDevice(AirBurnDevice device)
        {
            this.devices[device.DeviceUri.Host] = device;
            this.Report(new AirBurnDeviceChangedEventArgs { NewDevice = device });
        }

        /// <summary>
        /// Announces a storage of a device that has come.
        /// </summary>
        public void AnnounceStorage(AirBurnDevice device, Storage storage)
        {
            device.Storages.Add(storage);
            this.Report(new AirBurnDeviceChangedEventArgs { OldDevice = device, Storage = storage });
        }

        /// <summary>
        /// Announces that a device has gone.
        /// </summary>
        public void AnnounceDeparture(AirBurnDevice device)
        {
            device.Disconnected = true;
            this.Report(new AirBurnDeviceChangedEventArgs { OldDevice = device });
        }

        /// <summary>
        /// The announced device with that host that has not departed, or null.
        /// </summary>
        internal AirBurnDevice FindDevice(string host)
        {
            AirBurnDevice device;
            return this.devices.TryGetValue(host, out device) && !device.Disconnected ? device : null;
        }

        private void Report(AirBurnDeviceChangedEventArgs e)
        {
            EventHandler<AirBurnDeviceChangedEventArgs> handler = this.DeviceChanged;
            if (this.IsInitialized && handler != null)
            {
                handler(this, e);
            }
        }
    }

    /// <summary>
    /// A wifi phone. Files written to it go into its first storage, under the media folder of their
    /// kind; paths on it are relative to that storage.
    /// </summary>
    public class AirBurnDevice
    {
        private const int ChunkSize = 8192;

        private const int ChunkMilliseconds = 40;

        /// <summary>
        /// A transfer starts after this pause, as the server's do: the caller attaches its handlers
        /// once the request has returned.
        /// </summary>
        private const int StartMilliseconds = 100;

        private static readonly Dictionary<string, string> MediaFolders = new Dictionary<string, string>
        {
            { "audio", "Ellemex MediaHome/Music/" },
            { "video", "Ellemex MediaHome/Videos/" },
            { "image", "Ellemex MediaHome/Photos/" }
        };

        private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

        private int transferCount;

        public AirBurnDevice(Uri deviceUri, string uniqueId, string name, int applicationId)
        {
            this.DeviceUri = deviceUri;
            this.UniqueId = uniqueId;
            this.Name = name;
            this.ApplicationId = applicationId;
            this.Storages = new List<Storage>();
            this.FileTransfers = new TransferDictionary<string, string>();
            this.DataTransfersIn = new TransferDictionary<string, DataTransfer>();
            this.DataTransfersOut = new TransferDictionary<string, DataTransfer>();
            this.DataTransferFailureReason = new TransferDictionary<string, string>();
            this.FilesToDelete = new TransferDictionary<string, bool>();
        }

        public event EventHandler<TransferStateChangedEventArgs> TransferStateChanged;

        public Uri DeviceUri { get; private set; }

        public string UniqueId { get; private set; }

        public string Name { get; private set; }

        public int ApplicationId { get; private set; }

        public bool IsPhotoForbidden { get; set; }

        public bool Disconnected { get; internal set; }

        public IList<Storage> Storages { get; private set; }

        /// <summary>
        /// Gets the reads that wait to start: device path to PC path.
        /// </summary>
        public TransferDictionary<string, string> FileTransfers { get; private set; }

        public TransferDictionary<string, DataTransfer> DataTransfersIn { get; private set; }

        public TransferDictionary<string, DataTransfer> DataTransfersOut { get; private set; }

        public TransferDictionary<string, string> DataTransferFailureReason { get; private set; }

        /// <summary>
        /// Gets the deletes that are pending (true) or have failed (false).
        /// </summary>
        public TransferDictionary<string, bool> FilesToDelete { get; private set; }

        /// <summary>
        /// Gets the calls that the device has received: Browse, Finish, Eject, BlockFileChanges.
        /// </summary>
        public IEnumerable<string> Received
        {
            get { return this.received; }
        }

        public void Browse()
        {
            this.received.Enqueue("Browse");
        }

        public void Finish()
        {
            this.received.Enqueue("Finish");
        }

        public void Eject()
        {
            this.received.Enqueue("Eject");
        }

        public void BlockFileChanges(bool block)
        {
            this.received.Enqueue("BlockFileChanges " + block);
        }

        /// <summary>
        /// True where the file of a device URI (wifi://host/storage/path) exists.
        /// </summary>
        public bool FileExists(string uri)
        {
            string path;
            Storage storage = this.FindStorage(new Uri(uri), out path);
            return storage != null && path.Length > 0 && File.Exists(Path.Combine(storage.Folder, path));
        }

        /// <summary>
        /// The storage that a device URI (wifi://host/storage/path) names, with the unescaped path
        /// in it; null where the device has no such storage.
        /// </summary>
        internal Storage FindStorage(Uri uri, out string path)
        {
            string[] parts = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split(new[] { '/' }, 2);
            path = parts.Length > 1 ? parts[1] : string.Empty;
            return this.Storages.FirstOrDefault(item => item.Name == parts[0]);
        }

        /// <summary>
        /// Reads files of the first storage into PC paths, one after the other.
        /// </summary>
        public void ReadFiles(string contentType, IDictionary<string, string> files)
        {
            foreach (KeyValuePair<string, string> file in files)
            {
                this.FileTransfers[file.Key] = file.Value;
            }
            this.Run(() =>
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    string source = this.GetStoragePath(file.Key);
                    if (!File.Exists(source))
                    {
                        this.FileTransfers.Remove(file.Key);
                    }
                    else
                    {
                        // The running entry comes before the queued one goes, so a poll sees one.
                        DataTransfer transfer = new DataTransfer { ContentType = "file", Path = file.Value, Size = new FileInfo(source).Length };
                        string key = this.Start(this.DataTransfersIn, transfer);
                        this.FileTransfers.Remove(file.Key);
                        try
                        {
                            this.Transfer(source, file.Value, transfer);
                        }
                        finally
                        {
                            this.DataTransfersIn.Remove(key);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Writes a PC file into the first storage; TransferStateChanged tells when it is done.
        /// </summary>
        public void WriteFile(string contentType, string path, DateTime modificationDate)
        {
            Storage storage = this.Storages.First();
            DataTransfer transfer = new DataTransfer { ContentType = contentType, Path = path, Size = new FileInfo(path).Length };
            string key = this.Start(this.DataTransfersOut, transfer);
            this.Run(() =>
            {
                bool succeeded = false;
                try
                {
                    if (transfer.Size > storage.Free)
                    {
                        this.DataTransferFailureReason[path] = "Not enough space";
                    }
                    else
                    {
                        string folder = Path.Combine(storage.Folder, MediaFolders[contentType.Split('/')[0].ToLowerInvariant()]);
                        string target = Path.Combine(folder, Path.GetFileName(path));
                        Directory.CreateDirectory(folder);
                        succeeded = this.Transfer(path, target, transfer);
                        if (!succeeded)
                        {
                            File.Delete(target);
                        }
                        storage.Free -= succeeded ? transfer.Size : 0;
                    }
                }
                finally
                {
                    EventHandler<TransferStateChangedEventArgs> handler = this.TransferStateChanged;
                    if (handler != null && !transfer.IsCancelled)
                    {
                        handler(this, new TransferStateChangedEventArgs { State = TransferState.Transferred, Succeeded = succeeded });
                    }
                    this.DataTransfersOut.Remove(key);
                }
            });
        }

        public void CancelTransfer(string key, string path)
        {
            DataTransfer transfer;
            if (this.DataTransfersIn.TryGetValue(key, out transfer) || this.DataTransfersOut.TryGetValue(key, out transfer))
            {
                transfer.IsCancelled = true;
            }
        }

        /// <summary>
        /// Deletes files of the first storage; a file that cannot be deleted stays listed as false.
        /// </summary>
        public void DeleteFile(string contentType, IList<string> files)
        {
            foreach (string file in files)
            {
                this.FilesToDelete[file] = true;
            }
            this.Run(() =>
            {
                foreach (string file in files)
                {
                    string path = this.GetStoragePath(file);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        this.FilesToDelete.Remove(file);
                    }
                    else
                    {
                        this.FilesToDelete[file] = false;
                    }
                }
            });
        }

        private string GetStoragePath(string devicePath)
        {
            return Path.Combine(this.Storages.First().Folder, devicePath.TrimStart('/'));
        }

        private string Start(TransferDictionary<string, DataTransfer> transfers, DataTransfer transfer)
        {
            string key = "transfer" + Interlocked.Increment(ref this.transferCount);
            transfers[key] = transfer;
            return key;
        }

        private void Run(Action work)
        {
            Thread thread = new Thread(() =>
            {
                Thread.Sleep(StartMilliseconds);
                try
                {
                    work();
                }
                catch (IOException e)
                {
                    System.Diagnostics.Trace.TraceWarning(e.ToString());
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Copies chunk by chunk at the device's pace until done or cancelled.
        /// </summary>
        private bool Transfer(string source, string target, DataTransfer transfer)
        {
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = File.Create(target))
            {
                byte[] buffer = new byte[ChunkSize];
                int read;
                while (!transfer.IsCancelled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    transfer.Position += read;
                    Thread.Sleep(ChunkMilliseconds);
                }
            }
            return !transfer.IsCancelled;
        }
    }
}
