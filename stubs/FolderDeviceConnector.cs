// Stand-in for the native device connector, which is a host program that cannot be had here. It
// serves devices from folders: <RootFolder>/<scheme>/<host>/ is a device, described by device.xml
// beside its volumes, and each volume is a sub-folder holding the device's files and folders.
// Paths are found regardless of case, as on the devices. wifi://<host>/<storage>/<path> is served
// from that storage's folder of the wifi phone that the AirBurn stand-in has announced; any other
// wifi device, a TV say, is a folder device like those of every other schema.
// What the device layer hands to a device is recorded in Received, where the example and the tests
// read it back.
//
// device.xml:
//   <Device Name="..." Caps="NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_HANDHELD ..." FSCaps="..."
//           UniqueId="..." HeuristicId="..." TypeId="..." MethodId="...">
//     <Metadata Key="..." Value="..." />
//     <Placeholder Text="..." Translation="..." />
//     <Volume Folder="..." Description="..." Type="NMDevVolume_HardDisk" Total="..." Free="..." Writable="true" />
//   </Device>
namespace DeviceConnectorLib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices.ComTypes;
    using System.Xml.Linq;
    using Ellemex.Library;
    using NMCoFoundationLib;
    using NMDataServicesLib;
    using Olymp.Sdk.Helper;

    /// <summary>
    /// The setting and the records of the connector stand-in.
    /// </summary>
    public static class FolderDeviceConnector
    {
        /// <summary>
        /// The environment variable that names the root folder.
        /// </summary>
        public const string RootVariable = "DEVICE_CONNECTOR_ROOT";

        public const string DescriptionFileName = "device.xml";

        private static readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

        static FolderDeviceConnector()
        {
            RootFolder = Environment.GetEnvironmentVariable(RootVariable) ?? Path.Combine(Path.GetTempPath(), "DeviceConnector");
        }

        /// <summary>
        /// Gets or sets the folder that holds one folder per schema.
        /// </summary>
        public static string RootFolder { get; set; }

        /// <summary>
        /// Gets what the device layer handed to the connector, one line a call.
        /// </summary>
        public static IEnumerable<string> Received
        {
            get { return received; }
        }

        /// <summary>
        /// The local folder or file behind a connector or file URI.
        /// </summary>
        public static string GetLocalPath(Uri uri)
        {
            ConnectorEntry entry = CreateEntry(uri);
            if (entry == null)
            {
                throw new FileNotFoundException("The connector has no such device.", uri.AbsoluteUri);
            }
            return entry.LocalPath;
        }

        internal static void Record(string line)
        {
            received.Enqueue(line);
        }

        internal static object Open(Uri uri, Type accessorType)
        {
            ConnectorEntry entry = uri == null ? null : CreateEntry(uri);
            return entry != null && entry.Serves(accessorType) ? entry : null;
        }

        private static ConnectorEntry CreateEntry(Uri uri)
        {
            if (uri.IsFile)
            {
                return new ConnectorEntry(uri, uri.LocalPath);
            }
            string schemaFolder = Path.Combine(RootFolder, uri.Scheme);
            if (string.IsNullOrEmpty(uri.Host))
            {
                return Directory.Exists(schemaFolder) ? new SchemaEntry(uri, schemaFolder) : null;
            }
            AirBurnDevice phone = uri.Scheme == "wifi" ? AirBurnServer.Instance.FindDevice(uri.Host) : null;
            if (phone != null)
            {
                // A wifi phone's files are those of its storages: wifi://<host>/<storage>/<path>.
                string path;
                Storage storage = phone.FindStorage(uri, out path);
                return storage == null ? null : new ConnectorEntry(uri, Resolve(storage.Folder, path));
            }
            string deviceFolder = Resolve(schemaFolder, uri.Host);
            if (!File.Exists(Path.Combine(deviceFolder, DescriptionFileName)))
            {
                return null;
            }
            string relativePath = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
            return relativePath.Length == 0 ? new DeviceEntry(uri, deviceFolder) : new ConnectorEntry(uri, Resolve(deviceFolder, relativePath));
        }

        /// <summary>
        /// Joins a relative path to a folder, finding each segment that exists regardless of case,
        /// as the devices' file systems do; a segment that does not exist keeps its name.
        /// </summary>
        private static string Resolve(string folder, string relativePath)
        {
            foreach (string segment in relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string match = Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), segment, StringComparison.OrdinalIgnoreCase)) : null;
                folder = match ?? Path.Combine(folder, segment);
            }
            return folder;
        }
    }

    /// <summary>
    /// A file or folder of a device, or a local file.
    /// </summary>
    internal class ConnectorEntry : ConnectorComObject, INMDSDirectory, INMDSDirEntryBasicInfo, INMDSDirEntrySourceInfo, INMDSCreateStream
    {
        static ConnectorEntry()
        {
            RegisterComClass();
        }

        internal ConnectorEntry(Uri uri, string localPath)
        {
            this.Uri = uri;
            this.LocalPath = localPath;
        }

        public Uri Uri { get; private set; }

        public string LocalPath { get; private set; }

        protected virtual string DisplayName
        {
            get { return Path.GetFileName(this.LocalPath.TrimEnd('/')); }
        }

        protected virtual IEnumerable<string> ChildNames
        {
            get { return Directory.EnumerateFileSystemEntries(this.LocalPath).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal); }
        }

        public virtual Uri GetChildUri(string id)
        {
            string suffix = Directory.Exists(Path.Combine(this.LocalPath, Uri.UnescapeDataString(id))) ? "/" : string.Empty;
            return new Uri(this.Uri.AbsoluteUri.TrimEnd('/') + "/" + id + suffix);
        }

        public string GetDisplayNameForId(string id, uint flags)
        {
            return id == null ? this.DisplayName : Uri.UnescapeDataString(id);
        }

        public INMCFStringEnumerator EnumChildrenIds(int flags)
        {
            return new StringEnumerator(this.ChildNames.Select(Uri.EscapeDataString).ToList());
        }

        public int GetAttributes()
        {
            if (Directory.Exists(this.LocalPath))
            {
                return (int)NMDevS_DirEntryAttributes.NMDevS_DEA_Directory;
            }
            return File.Exists(this.LocalPath) ? (int)NMDevS_DirEntryAttributes.NMDevS_DEA_ActualFile : 0;
        }

        public string GetUri()
        {
            return this.Uri.AbsoluteUri;
        }

        public IStream CreateStream()
        {
            // The device layer releases streams without closing them, so they share the file.
            return new StreamAdapter(new FileStream(this.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        public IStream CreateStreamEx(int flags, int reserved)
        {
            return new StreamAdapter(new FileStream(this.LocalPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
        }

        internal virtual bool Serves(Type accessorType)
        {
            if (!accessorType.IsInstanceOfType(this))
            {
                return false;
            }
            if (accessorType == typeof(INMDSDirectory))
            {
                return Directory.Exists(this.LocalPath);
            }
            return accessorType != typeof(INMDSDirEntryBasicInfo) || this.GetAttributes() != 0;
        }
    }

    /// <summary>
    /// The root of a schema: its children are its devices.
    /// </summary>
    internal class SchemaEntry : ConnectorEntry, INMDevSScanConfig, INMDevSShutdown
    {
        static SchemaEntry()
        {
            RegisterComClass();
        }

        internal SchemaEntry(Uri uri, string localPath) : base(uri, localPath)
        {
        }

        protected override IEnumerable<string> ChildNames
        {
            get { return base.ChildNames.Where(name => File.Exists(Path.Combine(this.LocalPath, name, FolderDeviceConnector.DescriptionFileName))); }
        }

        public override Uri GetChildUri(string id)
        {
            return new Uri(this.Uri.Scheme + "://" + id + "/");
        }

        public void AddBlackList(string[] directories)
        {
            FolderDeviceConnector.Record("AddBlackList " + this.Uri.AbsoluteUri + " " + string.Join(";", directories));
        }

        public void AddBlackListForRoot(string[] directories)
        {
            FolderDeviceConnector.Record("AddBlackListForRoot " + this.Uri.AbsoluteUri + " " + string.Join(";", directories));
        }

        public void CloseDevices()
        {
            FolderDeviceConnector.Record("CloseDevices " + this.Uri.AbsoluteUri);
        }
    }

    /// <summary>
    /// A device: its description, volumes, file operations, translator and control.
    /// </summary>
    internal class DeviceEntry : ConnectorEntry, INMDevSDeviceInfo, INMDevSWPDDeviceInfo, INMDSFileSystemOperations2, INMDevSPlaceholderTranslator, INMDSDeviceControl
    {
        private const int CopyBufferSize = 65536;

        private readonly XElement description;

        static DeviceEntry()
        {
            RegisterComClass();
        }

        internal DeviceEntry(Uri uri, string localPath) : base(uri, localPath)
        {
            this.description = XElement.Load(Path.Combine(localPath, FolderDeviceConnector.DescriptionFileName));
        }

        protected override string DisplayName
        {
            get { return (string)this.description.Attribute("Name"); }
        }

        protected override IEnumerable<string> ChildNames
        {
            get { return this.description.Elements("Volume").Select(volume => (string)volume.Attribute("Folder")); }
        }

        public void GetTypeCapabilities(out int capabilities)
        {
            capabilities = this.ReadBits("Caps", typeof(NMDevSCaps), typeof(NMDevS_DEVICE_CAPABILITIES));
        }

        public string GetUniqueIdentifier()
        {
            return (string)this.description.Attribute("UniqueId");
        }

        public string GetHeuristicIdentifier()
        {
            return (string)this.description.Attribute("HeuristicId");
        }

        public string GetTypeIdentifier(out string methodId)
        {
            methodId = (string)this.description.Attribute("MethodId") ?? string.Empty;
            return (string)this.description.Attribute("TypeId") ?? string.Empty;
        }

        public INMCFStringStringDictionary GetMetaData()
        {
            return new StringDictionary(this.description.Elements("Metadata").ToDictionary(entry => (string)entry.Attribute("Key"), entry => (string)entry.Attribute("Value")));
        }

        public INMDevSDataCarrierInfoList GetDataCarrierInfoList()
        {
            return new DataCarrierList(this.description.Elements("Volume").Select(volume => new DataCarrier(this.GetChildUri(Uri.EscapeDataString((string)volume.Attribute("Folder"))), volume)).ToList());
        }

        public void SetScanList(int volumeIndex, string folders)
        {
            FolderDeviceConnector.Record("SetScanList " + this.Uri.AbsoluteUri + " " + volumeIndex + " " + folders);
        }

        public void WriteMetadata(string path, NMCFStringVariantDictionaryClass metadata)
        {
            FolderDeviceConnector.Record("WriteMetadata " + path + " " + string.Join(";", metadata.Values.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => entry.Key + "=" + entry.Value)));
        }

        public void WriteThumbnail(string path, IStream thumbnail)
        {
            STATSTG stat;
            thumbnail.Stat(out stat, 0);
            FolderDeviceConnector.Record("WriteThumbnail " + path + " " + stat.cbSize);
        }

        public void SetWPDCallback(IDCProgressCallback callback)
        {
            FolderDeviceConnector.Record("SetWPDCallback " + this.Uri.AbsoluteUri + " " + (callback == null ? "null" : callback.GetType().Name));
        }

        public int GetCapabilities()
        {
            return this.ReadBits("FSCaps", typeof(NMDevSFSCaps), typeof(NMDevS_FileSysCapabilities));
        }

        public void CopyOnFileSys(INMDSDirectory sourceDirectory, string sourcePath, INMDSDirectory targetDirectory, string targetPath, int flags, INMDSProgressCallback callback)
        {
            string source = FolderDeviceConnector.GetLocalPath(new Uri(sourcePath));
            string target = this.GetWritablePath(targetPath);
            bool created = false;
            try
            {
                using (FileStream input = File.OpenRead(source))
                using (FileStream output = File.Create(target))
                {
                    created = true;
                    byte[] buffer = new byte[CopyBufferSize];
                    long done = 0;
                    int read;
                    do
                    {
                        read = input.Read(buffer, 0, buffer.Length);
                        output.Write(buffer, 0, read);
                        done += read;
                        if (callback != null)
                        {
                            callback.Progress((int)done, (int)input.Length, sourcePath, 0);
                        }
                    }
                    while (read > 0);
                }
            }
            catch
            {
                // A failed or cancelled copy leaves no partial target behind.
                if (created)
                {
                    File.Delete(target);
                }
                throw;
            }
        }

        public void CopyOnFileSysEx(INMDSDirectory sourceDirectory, string sourcePath, INMDSDirectory targetDirectory, string targetPath, int flags, INMDSProgressCallback callback, ref string resultPath)
        {
            this.CopyOnFileSys(sourceDirectory, sourcePath, targetDirectory, targetPath, flags, callback);
            resultPath = targetPath;
        }

        public void Delete(INMDSDirectory directory, string path, int flags)
        {
            string target = this.GetWritablePath(path);
            if (new Uri(path).Segments.Length <= 2)
            {
                throw new IOException("A device cannot delete its volume " + path);
            }
            if (Directory.Exists(target))
            {
                Directory.Delete(target, (flags & (int)NMDevS_DeleteOnFileSysFlags.NMDevS_DOFSF_DoDeletesRecursively) != 0);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
            else
            {
                throw new FileNotFoundException("No such file on the device.", path);
            }
        }

        public void CreateDirectory(INMDSDirectory directory, string path, int flags)
        {
            Directory.CreateDirectory(this.GetWritablePath(path));
        }

        public void CreateDirectoryEx(INMDSDirectory directory, string path, int flags, ref string resultPath)
        {
            this.CreateDirectory(directory, path, flags);
            resultPath = path;
        }

        public int Translate(string placeholder, string volumeUri, out string resultPath)
        {
            XElement match = this.description.Elements("Placeholder")
                .Where(entry => placeholder.StartsWith((string)entry.Attribute("Text"), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(entry => ((string)entry.Attribute("Text")).Length).FirstOrDefault();
            if (match == null)
            {
                resultPath = null;
                return 0;
            }
            int consumed = ((string)match.Attribute("Text")).Length;
            resultPath = volumeUri.TrimEnd('/') + "/" + (string)match.Attribute("Translation") + placeholder.Substring(consumed);
            return consumed;
        }

        public void SafelyRemoveDevice(string deviceUri)
        {
            FolderDeviceConnector.Record("SafelyRemoveDevice " + deviceUri);
        }

        internal override bool Serves(Type accessorType)
        {
            if (accessorType == typeof(INMDevSPlaceholderTranslator))
            {
                return this.description.Elements("Placeholder").Any();
            }
            return base.Serves(accessorType);
        }

        /// <summary>
        /// The local path of a URI that is written to; a volume not marked writable refuses it.
        /// </summary>
        private string GetWritablePath(string uri)
        {
            Uri target = new Uri(uri);
            if (!target.IsFile)
            {
                string folder = target.Segments.Length > 1 ? Uri.UnescapeDataString(target.Segments[1].TrimEnd('/')) : string.Empty;
                XElement volume = this.description.Elements("Volume").FirstOrDefault(item => (string)item.Attribute("Folder") == folder);
                if (volume == null || !((bool?)volume.Attribute("Writable") ?? false))
                {
                    throw new UnauthorizedAccessException("The volume is not writable: " + uri);
                }
            }
            return FolderDeviceConnector.GetLocalPath(target);
        }

        private int ReadBits(string attribute, params Type[] flagTypes)
        {
            int bits = 0;
            string names = (string)this.description.Attribute(attribute) ?? string.Empty;
            foreach (string name in names.Split(new[] { ' ', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Type flagType = flagTypes.First(type => Enum.IsDefined(type, name));
                bits |= (int)Enum.Parse(flagType, name);
            }
            return bits;
        }
    }

    internal sealed class DataCarrier : ConnectorComObject, INMDevSDataCarrierInfo2
    {
        private readonly Uri uri;

        private readonly XElement volume;

        static DataCarrier()
        {
            RegisterComClass();
        }

        internal DataCarrier(Uri uri, XElement volume)
        {
            this.uri = uri;
            this.volume = volume;
        }

        public string GetUri()
        {
            return this.uri.AbsoluteUri;
        }

        public string GetVolumeDescription()
        {
            return (string)this.volume.Attribute("Description");
        }

        public void GetRemainingSpace(out int blockSize, out int blockCount)
        {
            Split((long?)this.volume.Attribute("Free") ?? 0, out blockSize, out blockCount);
        }

        public void GetTotalSpace(out int blockSize, out int blockCount)
        {
            Split((long?)this.volume.Attribute("Total") ?? 0, out blockSize, out blockCount);
        }

        public void GetVolumeType(out NMDevVolumeType volumeType)
        {
            string type = (string)this.volume.Attribute("Type");
            volumeType = type == null ? NMDevVolumeType.NMDevVolume_Undefined : (NMDevVolumeType)Enum.Parse(typeof(NMDevVolumeType), type);
        }

        public void IsWritable(out bool isWritable)
        {
            isWritable = (bool?)this.volume.Attribute("Writable") ?? false;
        }

        private static void Split(long bytes, out int blockSize, out int blockCount)
        {
            blockSize = 1;
            while (bytes / blockSize > int.MaxValue)
            {
                blockSize *= 2;
            }
            blockCount = (int)(bytes / blockSize);
        }
    }

    internal sealed class DataCarrierList : ConnectorComObject, INMDevSDataCarrierInfoList
    {
        private readonly IEnumerator<DataCarrier> carriers;

        static DataCarrierList()
        {
            RegisterComClass();
        }

        internal DataCarrierList(IEnumerable<DataCarrier> carriers)
        {
            this.carriers = carriers.GetEnumerator();
        }

        public bool MoveNext()
        {
            return this.carriers.MoveNext();
        }

        public object GetCurrent()
        {
            return this.carriers.Current;
        }
    }

    internal sealed class StringEnumerator : ConnectorComObject, INMCFStringEnumerator
    {
        private readonly IEnumerator<string> values;

        static StringEnumerator()
        {
            RegisterComClass();
        }

        internal StringEnumerator(IEnumerable<string> values)
        {
            this.values = values.GetEnumerator();
        }

        public bool MoveNext()
        {
            return this.values.MoveNext();
        }

        public string GetCurrent()
        {
            return this.values.Current;
        }
    }

    internal sealed class StringDictionary : INMCFStringStringDictionary
    {
        private readonly IDictionary<string, string> values;

        internal StringDictionary(IDictionary<string, string> values)
        {
            this.values = values;
        }

        public string GetValue(string key)
        {
            string value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }
    }
}
