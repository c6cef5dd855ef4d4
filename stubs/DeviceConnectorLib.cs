// Stand-in for the native device connector's type library (DeviceConnectorLib): the events, the
// capability bits and the device-level accessors that the device layer calls. The objects behind
// them are served from folders by FolderDeviceConnector.
namespace DeviceConnectorLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices.ComTypes;
    using NMCoFoundationLib;

    /// <summary>
    /// Device and file events of the connector.
    /// </summary>
    public enum NMDevS_EVENT_TYPE
    {
        NMDevS_EventType_None,
        enDeviceLoggedIn,
        enDeviceRemoved,
        enDeviceMediaInserted,
        enDeviceMediaRemoved,
        enDeviceNameChanged,
        enFileCreated,
        enFileRemoved,
        enFileChanged,
        enDirNameTooLong,
        NMeDevSEventCreate,
        NMeDevSEventModify,
        NMeDevSEventRename,
        NMeDevSEventRemove
    }

    /// <summary>
    /// Device capability bits; they share one int with NMDevS_DEVICE_CAPABILITIES, so they use the
    /// low sixteen bits.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    public enum NMDevSCaps
    {
        NMDevS_CAPS_USB = 0x1,
        NMDevS_CAPS_MTP = 0x2,
        NMDevS_CAPS_ROCKOUT_FASTMODE = 0x4,
        NMDevS_CAPS_SLOW_DEVICE = 0x8,
        NMDevS_CAPS_REMOVABLEDATACARRIERS = 0x10,
        NMDevS_CAPS_CARRIERUNIQUEIDENTIFIER = 0x20,
        NMDevS_CAPS_CARRIERSPACEINFO = 0x40,
        NMDevS_CAPS_DEVICEUNIQUEIDENTIFIER = 0x80,
        NMDevS_CAPS_SUPPORTS_WRITING = 0x100,
        NMDevS_CAPS_SUPPORTS_SHOW_PHOTO = 0x200,
        NMDevS_CAPS_SUPPORTS_MUSIC = 0x400,
        NMDevS_CAPS_SUPPORTS_VIDEO = 0x800,
        NMDevS_CAPS_DIGITAL_CAMERA = 0x1000,
        NMDevS_CAPS_DIGITAL_CAMCORDER = 0x2000,
        NMDevS_CAPS_USE_CLOUD_STORAGE = 0x4000,
        NMDevS_CAPS_UPnP_Uri = 0x8000
    }

    /// <summary>
    /// Device type bits, in the high sixteen bits of the capabilities.
    /// </summary>
    [Flags]
    public enum NMDevS_DEVICE_CAPABILITIES
    {
        NMDevS_DEVICE_CAPABILITY_RIM = 0x10000,
        NMDevS_DEVICE_CAPABILITY_NOKIA = 0x20000,
        NMDevS_DEVICE_CAPABILITY_S60 = 0x40000,
        NMDevS_DEVICE_CAPABILITY_PSP = 0x80000,
        NMDevS_DEVICE_CAPABILITY_PMP = 0x100000,
        NMDevS_DEVICE_CAPABILITY_PDA = 0x200000,
        NMDevS_DEVICE_CAPABILITY_HANDHELD = 0x400000,
        NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE = 0x800000,
        NMDevS_DEVICE_CAPABILITY_VIDEOCAPTURE = 0x1000000,
        NMDevS_DEVICE_CAPABILITY_REMOVABLE_STORAGE_MEDIUM = 0x2000000,
        NMDevS_DEVICE_CAPABILITY_IPHONE = 0x4000000,
        NMDevS_DEVICE_CAPABILITY_IPOD = 0x8000000,
        NMDevS_DEVICE_CAPABILITY_PWG = 0x10000000,
        NMDevS_DEVICE_CAPABILITY_CLOUD = 0x20000000,
        NMDevS_DEVICE_CAPABILITY_COMPUTER = 0x40000000,
        NMDevS_DEVICE_CAPABILITY_UPnP = unchecked((int)0x80000000)
    }

    /// <summary>
    /// File-system capability bits; they share one int with NMDevS_FileSysCapabilities.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    public enum NMDevSFSCaps
    {
        NMDevS_FSCaps_SupportsCopyToLocalFSOperation = 0x100,
        NMDevS_FSCaps_SupportsCopyToFileSysOperation = 0x200,
        NMDevS_FSCaps_ResultNameMayDiffer = 0x400,
        NMDevS_FSCaps_DirectoryNameMayDiffer = 0x800
    }

    public enum NMDevVolumeType
    {
        NMDevVolume_Undefined,
        NMDevVolume_HardDisk,
        NMDevVolume_Internal_Flash,
        EMT_VOLUME_TYPE_UNKNOWN
    }

    /// <summary>
    /// Progress callback handed to a WPD device.
    /// </summary>
    public interface IDCProgressCallback
    {
    }

    public interface INMDevSDeviceInfo
    {
        void GetTypeCapabilities(out int capabilities);

        string GetUniqueIdentifier();

        string GetHeuristicIdentifier();

        string GetTypeIdentifier(out string methodId);

        INMCFStringStringDictionary GetMetaData();

        INMDevSDataCarrierInfoList GetDataCarrierInfoList();
    }

    public interface INMDevSDataCarrierInfoList
    {
        bool MoveNext();

        object GetCurrent();
    }

    /// <summary>
    /// One volume of a device; each space is given as two ints whose product is the byte count.
    /// </summary>
    public interface INMDevSDataCarrierInfo2
    {
        string GetUri();

        string GetVolumeDescription();

        void GetRemainingSpace(out int blockSize, out int blockCount);

        void GetTotalSpace(out int blockSize, out int blockCount);

        void GetVolumeType(out NMDevVolumeType volumeType);

        void IsWritable(out bool isWritable);
    }

    public interface INMDevSWPDDeviceInfo
    {
        void SetScanList(int volumeIndex, string folders);

        void WriteMetadata(string path, NMCFStringVariantDictionaryClass metadata);

        void WriteThumbnail(string path, IStream thumbnail);

        void SetWPDCallback(IDCProgressCallback callback);
    }

    public interface INMDevSPlaceholderTranslator
    {
        /// <summary>
        /// Translates a placeholder on a volume; returns the number of characters consumed.
        /// </summary>
        int Translate(string placeholder, string volumeUri, out string resultPath);
    }

    public interface INMDevSScanConfig
    {
        void AddBlackList(string[] directories);

        void AddBlackListForRoot(string[] directories);
    }

    public interface INMDevSShutdown
    {
        void CloseDevices();
    }

    public interface INMDevSLogin
    {
    }

    public interface INMDevSLoginWithPermanentToken
    {
    }

    [Obsolete("Sync paths are no longer set through the connector.")]
    public interface INMDevSetSyncPath
    {
    }
}
