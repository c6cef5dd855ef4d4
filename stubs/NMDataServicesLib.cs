// Stand-in for the native connector's data services (NMDataServicesLib): directory entries, file
// operations, streams, device control and UriAccessFactory, which hands out the accessor of a URI.
// The accessors are served from folders by FolderDeviceConnector.
namespace NMDataServicesLib
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices.ComTypes;
    using DeviceConnectorLib;
    using NMCoFoundationLib;

    /// <summary>
    /// File-system capability bits, beside NMDevSFSCaps in the same int.
    /// </summary>
    [Flags]
    public enum NMDevS_FileSysCapabilities
    {
        NMDevS_FSC_CanDeleteObject = 0x1,
        NMDevS_FSC_CanDeleteDirectory = 0x2
    }

    [Flags]
    public enum NMDevS_DeleteOnFileSysFlags
    {
        NMDevS_DOFSF_NoRecursion = 0x0,
        NMDevS_DOFSF_DoDeletesRecursively = 0x1
    }

    [Flags]
    public enum NMDevS_DirEntryAttributes
    {
        NMDevS_DEA_ActualFile = 0x1,
        NMDevS_DEA_Directory = 0x2
    }

    [Flags]
    public enum NMDevS_CopyOnFileSysFlags
    {
        NMDevS_COFSF_IgnoreResultName = 0x1
    }

    [Flags]
    public enum NMDevS_CreateDirectoryFlags
    {
        NMDevS_CDF_IgnoreResultName = 0x1
    }

    [Flags]
    public enum NMDevS_CreateStreamFlags
    {
        NMDevS_CSF_WriteAccess = 0x1
    }

    public interface INMDSDirectory
    {
        /// <summary>
        /// The display name of the child with the id, or of the directory itself for a null id.
        /// </summary>
        string GetDisplayNameForId(string id, uint flags);

        INMCFStringEnumerator EnumChildrenIds(int flags);
    }

    public interface INMDSDirEntryBasicInfo
    {
        int GetAttributes();
    }

    public interface INMDSDirEntrySourceInfo
    {
        string GetUri();
    }

    /// <summary>
    /// Progress of a copy; throwing a COMException with 0x80042232 cancels it.
    /// </summary>
    public interface INMDSProgressCallback
    {
        void Progress(int done, int total, string path, int result);
    }

    public interface INMDSFileSystemOperations
    {
        int GetCapabilities();

        void CopyOnFileSys(INMDSDirectory sourceDirectory, string sourcePath, INMDSDirectory targetDirectory, string targetPath, int flags, INMDSProgressCallback callback);

        void Delete(INMDSDirectory directory, string path, int flags);

        void CreateDirectory(INMDSDirectory directory, string path, int flags);
    }

    public interface INMDSFileSystemOperations2 : INMDSFileSystemOperations
    {
        void CopyOnFileSysEx(INMDSDirectory sourceDirectory, string sourcePath, INMDSDirectory targetDirectory, string targetPath, int flags, INMDSProgressCallback callback, ref string resultPath);

        void CreateDirectoryEx(INMDSDirectory directory, string path, int flags, ref string resultPath);
    }

    public interface INMDSCreateStream
    {
        IStream CreateStream();

        IStream CreateStreamEx(int flags, int reserved);
    }

    public interface INMDSDeviceControl
    {
        void SafelyRemoveDevice(string deviceUri);
    }

    public interface INMDSPCSharing
    {
    }

    /// <summary>
    /// Hands out the connector's accessors. Device-level accessors (DeviceConnectorLib) are only
    /// served once they have been registered with AddAccessor.
    /// </summary>
    public static class UriAccessFactory
    {
        private static readonly Dictionary<Type, string> Accessors = new Dictionary<Type, string>();

        public static void AddAccessor(Type accessorType, string name)
        {
            lock (Accessors)
            {
                Accessors[accessorType] = name;
            }
        }

        /// <summary>
        /// The accessor of the URI, or null where the URI or that accessor does not exist.
        /// </summary>
        public static T OpenUriAs<T>(Uri uri) where T : class
        {
            return IsServed(typeof(T)) ? FolderDeviceConnector.Open(uri, typeof(T)) as T : null;
        }

        /// <summary>
        /// The accessor of a directory's child, or of the directory itself for a null id.
        /// </summary>
        public static T GetAccessorForId<T>(object directory, string id) where T : class
        {
            ConnectorEntry entry = directory as ConnectorEntry;
            if (entry == null || !IsServed(typeof(T)))
            {
                return null;
            }
            return FolderDeviceConnector.Open(id == null ? entry.Uri : entry.GetChildUri(id), typeof(T)) as T;
        }

        private static bool IsServed(Type accessorType)
        {
            lock (Accessors)
            {
                return accessorType.Namespace != typeof(INMDevSDeviceInfo).Namespace || Accessors.ContainsKey(accessorType);
            }
        }
    }
}
