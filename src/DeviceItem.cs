using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ellemex.MediaLibrary;
using NMDataServicesLib;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using DeviceConnectorLib;
using System.IO;
using Ellemex.DeviceManagerLibrary.Properties;

namespace Ellemex.DeviceManagerLibrary
{
    /// <summary>
    /// This is the result of GetTranslatorPath, holding the translated path together with its
    /// playback score.
    /// </summary>
    public sealed class TranslationAndScore
    {
        public string Translation
        {
            get;
            set;
        }

        public int Score
        {
            get;
            set;
        }
    }



    /// <summary>
    /// This is the base for all connected devices. Derived classes supply capabilities, volumes and
    /// the file operations. Change notification goes through ReportPropertyChanged.
    /// </summary>
    public abstract class DeviceItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Folders exist in standard android device except LG.
        /// </summary>
        private readonly string[] foldersInAndroidRoot = { ".android_secure", "android", ".android" };
        /// <summary>
        /// This is read once on first use of the type. A malformed setting makes that first use
        /// throw a TypeInitializationException.
        /// </summary>
        public static readonly Uri ITunesUri = new Uri(Settings.Default.ITunesUri);
        /// <summary>
        /// The argument is only checked for null and is not stored. Derived classes must set
        /// DeviceUri themselves, because equality depends on it.
        /// </summary>
        protected DeviceItem(Uri deviceUri)
        {
            if (null == deviceUri)
            {
                throw new ArgumentNullException("deviceUri");
            }
            // Devices start suppressed, so the add-to-library service registers nothing until a
            // caller clears this flag.
            SuppressAddToLibraryInfo = true;
        }

        #region Properties

        /// <summary>
        /// Only use for calling wpd
        /// If its value is null, it is no stop
        /// </summary>
        public ManualResetEvent ManualResetEvent { get; set; }

        /// <summary>
        /// True if device has common folders and files, for example photo folder, music folder and so on. 
        /// </summary>
        public bool HasStandardFile { get; protected set; }

        /// <summary>
        /// Record the device connected when program is not launched.
        /// 
        /// The setter is public because message box device type select needed. Only device type adapter can set it.
        /// </summary>
        public bool IsConnectedAtStartup { get; set; }

        /// <summary>
        /// It's used to record the max flash volume.
        /// </summary>
        private VolumeInfo maxFlashFreeSpaceVolumeInfo;

        /// <summary>
        /// Optional. Max flash free space if any.
        /// </summary>
        public VolumeInfo MaxFlashFreeSpaceVolumeInfo
        {
            get
            {
                return maxFlashFreeSpaceVolumeInfo;
            }

            protected set
            {
                // Null clears the recorded volume, and assigning the same value again raises no
                // notification.
                if (maxFlashFreeSpaceVolumeInfo != value)
                {
                    maxFlashFreeSpaceVolumeInfo = value;
                    ReportPropertyChanged("MaxFlashFreeSpaceVolumeInfo");
                }
            }
        }

        /// <summary>
        /// It's used to record the max memory volume.
        /// </summary>
        private VolumeInfo maxMemoryFreeSpaceVolumeInfo;

        /// <summary>
        /// Optional. Max memory free space if any.
        /// </summary>
        public VolumeInfo MaxMemoryFreeSpaceVolumeInfo
        {
            get
            {
                return maxMemoryFreeSpaceVolumeInfo;
            }

            protected set
            {
                // Same rule as the flash volume: an unchanged value is not reported.
                if (maxMemoryFreeSpaceVolumeInfo != value)
                {
                    maxMemoryFreeSpaceVolumeInfo = value;
                    ReportPropertyChanged("MaxMemoryFreeSpaceVolumeInfo");
                }
            }
        }
        /// <summary>
        /// It's used to record Current VolumeInfo.
        /// </summary>
        private VolumeInfo internalCurrentVolumeInfo;

        /// <summary>
        /// Notice: Pelase DO NOT call the setter in SPI. Because it may break MediaCenter default perferance setting.
        /// If the device has more than one volumes, we use InternalCurrentVolumeInfo to record the default volume info.
        /// It's used to ensure that property changed is after device connected event.
        /// </summary>
        protected VolumeInfo InternalCurrentVolumeInfo
        {
            get
            {
                return internalCurrentVolumeInfo;
            }

            set
            {
                if (internalCurrentVolumeInfo != value)
                {
                    internalCurrentVolumeInfo = value;

                    // The CurrentVolumeInfo getter falls back to this value only while no explicit
                    // current volume is set. So the change is reported under CurrentVolumeInfo
                    // only in that case. Once an explicit value exists, changing the internal one
                    // leaves the visible value as it was.
                    if (null == currentVolumeInfo)
                    {
                        ReportPropertyChanged("CurrentVolumeInfo");
                    }
                }
            }
        }

        /// <summary>
        /// It's used to record Current VolumeInfo.
        /// </summary>
        private VolumeInfo currentVolumeInfo;

        /// <summary>
        /// Special volumeinfo.
        /// It's not a set value, it should be evaluated firstly and called after EvaluateVolumeInfo method.
        /// </summary>    
        public VolumeInfo CurrentVolumeInfo
        {
            get
            {
                // An explicitly set volume always takes precedence over InternalCurrentVolumeInfo.
                if (currentVolumeInfo != null)
                {
                    return currentVolumeInfo;
                }
                else
                {
                    return InternalCurrentVolumeInfo;
                }
            }

            set
            {
                // Null is ignored, so once an explicit volume is set it cannot be cleared back to
                // the InternalCurrentVolumeInfo fallback through this setter.
                if (value != null && currentVolumeInfo != value)
                {
                    currentVolumeInfo = value;

                    ReportPropertyChanged("CurrentVolumeInfo");
                }
            }
        }

        public bool IsUSBOrKnownASDevice
        {
            get
            {
                // USB capability bits, or one of the listed device types, are enough. Either one
                // alone makes this true.
                return IsUSBDevice ||
                    DeviceType == DeviceType.Pda ||
                    DeviceType == DeviceType.WifiDevice ||
                    DeviceType == DeviceType.CloudStorage ||
                    DeviceType == DeviceType.PCStorage ||
                    DeviceType == DeviceType.PortableMediaPlayer ||
                    DeviceType == DeviceType.UPnP;
            }
        }

        public bool IsAndroidDevice
        {
            get
            {
                // A device with no volumes at all counts as Android. Otherwise at least one volume
                // must have a FilePath and one of the root folders listed in foldersInAndroidRoot.
                // Each folder name is resolved against the volume Uri and checked with
                // FolderExists, so this can make up to three device queries per volume on every
                // read.
                return VolumeCount == 0 || Volumes.Any(volume => volume.FilePath != null && foldersInAndroidRoot.Any(folder => FolderExists(new Uri(volume.Uri, folder))));
            }
        }

        public Boolean IsKwikDevice
        {
            get
            {
                return this.isKwikDevice;
            }
            internal set
            {
                // The change is reported only when the value actually changes. The setter is
                // internal, so only this assembly can flag a device.
                if (value != this.isKwikDevice)
                {
                    this.isKwikDevice = value;
                    this.ReportPropertyChanged("IsKwikDevice");
                }
            }
        }

        private Boolean isKwikDevice = false;

        /// <summary>
        /// Used to call DC method to translate placeholder.
        /// </summary>
        public DeviceConnectorLib.INMDevSPlaceholderTranslator PlaceholderTranslator
        {
            get;
            protected set;
        }

        /// <summary>
        /// Used to call DS wrapper for file operations.
        /// If the device doesn't support DS.It is null.
        /// </summary>
        public NMDataServicesLib.INMDSFileSystemOperations2 FileSystemOperations2
        {
            get
            {
                // This is null when FileSystemOperations is null or does not implement the second
                // interface. Callers must check before use.
                return this.FileSystemOperations as NMDataServicesLib.INMDSFileSystemOperations2;
            }
        }

        /// <summary>
        /// Used to call DS wrapper for file operations.
        /// If the device doesn't support DS.It is null.
        /// </summary>
        public NMDataServicesLib.INMDSFileSystemOperations FileSystemOperations
        {
            get;
            protected set;
        }





        public string DeviceId
        {
            get;
            protected set;
        }

        public string TypeId
        {
            get;
            protected set;
        }

        public string MethodId
        {
            get;
            protected set;
        }

        public bool IsUSBModeSupported
        {
            get;
            protected set;
        }

        /// <summary>
        /// Device uri created by SDPI
        /// </summary>
        public Uri DeviceUrl
        {
            get;
            protected set;
        }
        public bool IsExternalHardDisk
        {
            get
            {
                // Only USB devices with a current volume can be external hard disks. Everything
                // else reports false.
                if (CurrentVolumeInfo != null && IsUSBDevice)
                {
                    return CurrentVolumeInfo.IsOnExternalHardDisk;
                }
                return false;
            }
        }

        /// <summary>
        /// Total space on device
        /// </summary>
        private Int64 totalSpace;
        public Int64 TotalSpace
        {
            get
            {
                return this.totalSpace;
            }
            protected set
            {
                // Unlike the volume setters, this reports a change on every assignment, even when
                // the value is the same.
                this.totalSpace = value;
                this.ReportPropertyChanged("TotalSpace");
            }
        }

        /// <summary>
        /// True if device has fixed memory. Use NMRuntime to distinguish device type.
        /// </summary>
        public bool HasFixedMemory
        {
            get;
            protected set;
        }
        /// <summary>
        /// Display name of the device.
        /// </summary>
        private string name;
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // Null or empty names are ignored and the previous name is kept.
                if (name != value && !string.IsNullOrEmpty(value))
                {
                    this.name = value;
                    this.ReportPropertyChanged("Name");
                }
            }
        }
        /// <summary>
        /// True if device has multiple kind volumes. For example a MTP device has flash memory and sd card storage.
        /// </summary>
        public bool HasMultipleKindVolumes
        {
            get;
            protected set;
        }

        /// <summary>
        /// Free space on device.
        /// </summary>
        private Int64 freeSpace;
        public Int64 FreeSpace
        {
            get
            {
                return this.freeSpace;
            }
            protected set
            {
                // Every assignment notifies, including unchanged values.
                this.freeSpace = value;
                this.ReportPropertyChanged("FreeSpace");
            }
        }

        /// <summary>
        /// If the device has been connected, it can see this uri.
        /// </summary>
        public Uri DeviceUri
        {
            get;
            protected set;
        }

        /// <summary>
        /// Device capabilities
        /// </summary>
        protected int DeviceCapabilities { get; set; }

        /// <summary>
        /// Fil system capabilities
        /// </summary>
        protected int DeviceFSCapabilities { get; set; }

        /// <summary>
        /// Determines whether device is a slow device
        /// </summary>
        public bool IsSlowDevice
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_SLOW_DEVICE);
            }
        }

        /// <summary>
        /// Determines whether device can be monitored by file monitor
        /// </summary>
        public bool IsFileMonitorEnabled
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_USB) || DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_MTP);
            }
        }

        /// <summary>
        /// Determines whether it is USB device. Set by file monitor.
        /// Don't check bit of iPhone/iPod mode.
        /// </summary>
        public bool IsUSBDevice
        {
            get
            {
                // The ROCKOUT_FASTMODE bit makes a device count as USB. IsFileMonitorEnabled
                // checks only USB and MTP, so a fast-mode-only device is USB but is not
                // file-monitored.
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_USB)
                        || DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_MTP)
                        || DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_ROCKOUT_FASTMODE);
            }
        }

        /// <summary>
        /// Determines whether can configure device from phone panel
        /// </summary>
        public bool CanConfigureDevice
        {
            get
            {
                // This is decided by DeviceType alone, not by capability bits.
                return (DeviceType == DeviceType.MassStorage || DeviceType == DeviceType.PortableMediaPlayer || DeviceType == DeviceType.WifiDevice);
            }
        }

        /// <summary>
        /// Determines whether device has removable data carriers
        /// </summary>
        public bool HasRemovableDataCarriers
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_REMOVABLEDATACARRIERS);
            }
        }

        /// <summary>
        /// Determines whether device has carrier unique ID
        /// </summary>
        public bool HasCarrierUniqueIdentifier
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_CARRIERUNIQUEIDENTIFIER);
            }
        }

        /// <summary>
        /// Determines whether device has carrier space info
        /// </summary>
        public bool HasCarrierSpaceInfo
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_CARRIERSPACEINFO);
            }
        }

        /// <summary>
        /// Determines whether device has multiple volumes, it is created by music glue if USB is multiple.
        /// </summary>
        public bool HasMultipleVolumes
        {
            get
            {
                // This is based on the volume count, not on a capability bit. Exactly one volume
                // or none gives false.
                return VolumeCount > 1;
            }
        }

        /// <summary>
        /// Determine whether device has device unique identifier
        /// </summary>
        public bool HasDeviceUniqueIdentifier
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_DEVICEUNIQUEIDENTIFIER);
            }
        }

        /// <summary>
        /// Determine whether device support write.
        /// </summary>
        public virtual bool CanWrite
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_SUPPORTS_WRITING);
            }
        }

        /// <summary>
        /// Determine whether device can shoow photos.
        /// </summary>
        public bool CanShowPhoto
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_SUPPORTS_SHOW_PHOTO);
            }
        }

        /// <summary>
        /// Determine whether device can play music.
        /// </summary>
        public bool CanPlayMusic
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_SUPPORTS_MUSIC);
            }
        }

        /// <summary>
        /// Determine whether device can play video.
        /// </summary>
        public bool CanPlayVideo
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_SUPPORTS_VIDEO);
            }
        }

        ///Determine whether device can support CreateStreamOnDevice method.
        public bool CanSupportCreateStreamOnDevice
        {
            get;
            protected set;
        }

        /// <summary>
        /// Determine whether device can support CopyToFileSysOperation to PC.
        /// </summary>
        public bool CanSupportCopyToLocalFSOperation
        {
            get
            {
                return DeviceItem.HasBits(DeviceFSCapabilities, (int)NMDevSFSCaps.NMDevS_FSCaps_SupportsCopyToLocalFSOperation);
            }
        }

        /// <summary>
        /// Determine whether device can support CopyToFileSysOperation to other device.
        /// </summary>
        public bool CanSupportCopyToFileSysOperation
        {
            get
            {
               return DeviceItem.HasBits(DeviceFSCapabilities, (int)NMDevSFSCaps.NMDevS_FSCaps_SupportsCopyToFileSysOperation);
            }
        }

        /// <summary>
        /// true if the device may rename file while playback for example MTP device.
        /// 
        /// For USB device and one linux based devices, it is false.
        /// Artifactory 16861.
        /// </summary>
        public bool ResultNameMayDiffer
        {
            get
            {
                return DeviceItem.HasBits(DeviceFSCapabilities, (int)NMDevSFSCaps.NMDevS_FSCaps_ResultNameMayDiffer);
            }
        }

        /// <summary>
        /// true if the device may rename directory while playback for example MTP device.
        /// 
        /// For USB device and one linux based devices, it is false.
        /// Artifactory 16861.
        /// </summary>
        public bool DirectoryNameMayDiffer
        {
            get
            {
                return DeviceItem.HasBits(DeviceFSCapabilities, (int)NMDevSFSCaps.NMDevS_FSCaps_DirectoryNameMayDiffer);
            }
        }

        public bool CanSupportFileSysOperation
        {
            get
            {
                // Either direction of file-system copy is enough.
                return CanSupportCopyToLocalFSOperation || CanSupportCopyToFileSysOperation;
            }
        }

        /// <summary>
        /// The base device reports no folders besides DCIM. Derived devices override this to say
        /// otherwise.
        /// </summary>
        public virtual bool HasOtherFolderExceptDCIM()
        {
            return false;
        }

        /// <summary>
        /// Determinte whether device is digital camera device
        /// </summary>
        public bool IsDigitalCameraDevice
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_DIGITAL_CAMERA);
            }
        }

        /// <summary>
        /// Determine whether camera device is digital camcorder device
        /// </summary>
        public bool IsDigitalCamcorderDevice
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_DIGITAL_CAMCORDER);
            }
        }

        /// <summary>
        /// Determine whether camera device is cloud device
        /// </summary>
        public bool IsCloudDevice
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_USE_CLOUD_STORAGE);
            }
        }

        /// <summary>
        /// Determine whether device is Upnp device
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
        public bool IsUPnPDevice
        {
            get
            {
                return DeviceItem.HasBits(DeviceCapabilities, (int)NMDevSCaps.NMDevS_CAPS_UPnP_Uri);
            }
        }

        public static bool HasBits(int bits, int checkedBits)
        {
            // This is true when any of the checked bits is set, not all of them. For example, bits
            // 0b0101 with checkedBits 0b0110 gives true. The callers here pass single flags, where
            // "any" and "all" agree.
            return (bits & checkedBits) != 0;
        }

        /// <summary>
        /// Device type.
        /// </summary>
        public DeviceType DeviceType
        {
            get;
            protected set;
        }

        /// <summary>
        /// Event type.
        /// </summary>
        private NMDevS_EVENT_TYPE deviceStatus;
        public NMDevS_EVENT_TYPE DeviceStatus
        {
            get
            {
                return deviceStatus;
            }
            set
            {
                // Every assignment notifies, so listeners see repeated events with the same
                // status.
                deviceStatus = value;
                ReportPropertyChanged("DeviceStatus");
            }
        }


        /// <summary>
        /// Only used for USB iPhone/iPod devices.
        /// Gets the device item of this device in iPhone/iPod mode.
        /// </summary>
        public DeviceItem CameraDeviceItem
        {
            get
            {
                DeviceItem data = null;

                // Without a camera Uri there is no lookup and the result is null. A camera Uri
                // with no connected device also gives null.
                if (CameraDeviceUri != null)
                {
                    DeviceManager manager = DeviceManager.Instance;
                    data = manager.GetConnectedDevice(CameraDeviceUri);

                    if (data != null)
                    {
                        // Reading this property renames the looked-up device to this device's
                        // name. That raises PropertyChanged on that item when the name differs and
                        // is not empty.
                        data.Name = this.Name;
                    }
                }

                return data;
            }
        }


        /// <summary>
        /// Only used for USB iPhone/iPod devices.
        /// Gets the camera device uri for iPhone/iPod; null if the device is not
        /// a iPhone/iPod or does not have its ipod-style.
        /// </summary>
        public Uri CameraDeviceUri
        {
            get
            {
                Uri uri = null;

                if (IsDigitalCameraDevice)
                {
                    if (IsUSBDevice)
                    {
                        // A USB camera device gets a separate Uri that uses
                        // DeviceManager.DCIMFolderName as scheme and the host of DeviceUri. For
                        // example, host "abc" gives "<DCIMFolderName>://abc". DeviceUri must be
                        // set here, or reading the Host throws.
                        uri = new Uri(DeviceManager.DCIMFolderName + "://" + DeviceUri.Host);

                    }
                    else
                    {
                        // A non-USB camera is its own camera device. Devices that are not cameras
                        // return null.
                        uri = DeviceUri;

                    }
                }

                return uri;
            }
        }

        /// <summary>
        /// True, when device is successful registered as MTP-device.
        /// </summary>
        public bool IsPortableDevice
        {
            get;
            set;
        }

        /// <summary>
        /// Determine whether add to library service register me.
        /// </summary>
        public bool SuppressAddToLibraryInfo
        {
            get;
            set;
        }
        #endregion

        #region Method
        public bool Equals(string deviceUri)
        {
            // A null or malformed string throws from the Uri constructor instead of returning
            // false.
            return Equals(new Uri(deviceUri));
        }

        public bool Equals(Uri deviceUri)
        {
            // Uri equality compares values, so two separately built Uris for the same device
            // match.
            return this.DeviceUri == deviceUri;
        }

        public bool Equals(DeviceItem deviceItem)
        {
            // Device identity is the DeviceUri alone. Two items with the same Uri are equal,
            // whatever their other state.
            return (deviceItem != null) &&
                (this.DeviceUri == deviceItem.DeviceUri);
        }

        public override bool Equals(object obj)
        {
            if (null == obj)
            {
                return false;
            }

            // Objects that are not DeviceItem become null here and compare unequal.
            return this.Equals(obj as DeviceItem);
        }

        public override int GetHashCode()
        {
            return this.DeviceUri == null ? 0 : this.DeviceUri.GetHashCode();
        }
        #endregion

        #region MTP Media Content

        #region Folder action

        public abstract void UpdateDeviceCapabilities(Uri deviceUri);

        /// <summary>
        /// Determine whether the specified folder exists on device.
        /// </summary>
        /// <param name="folderUri">Specified folder.</param>
        /// <returns>True if folder is exists on device.</returns>
        public abstract bool FolderExists(Uri folderUri);

        public abstract bool FileExists(Uri filePath);

        /// <summary>
        /// Copy file to storage device.
        /// </summary>
        /// <param name="sourceUri">Uri of original file in host.</param>
        /// <param name="targetUri">Uri to store file in storage device.</param>
        /// <param name="mediaItem">MediaItem of original file.</param>
        /// <param name="options">Copy options.</param>
        /// <param name="callback">Callback for copy file</param>
        /// <returns>Filedata.uri</returns>
        public abstract String CopyFile(Uri sourceUri, Uri targetUri, IUIMediaItem mediaItem, int options, INMDSProgressCallback callback);

        /// <summary>
        /// Sets the callback interface for the WPD wrapper.
        /// It serves for Progress report. We can stop it by returning false
        /// </summary>
        /// <param name="callback">The callback</param>
        public abstract void SetWPDCallback(IDCProgressCallback callback);

        /// <summary>
        /// Create folder on storage device.
        /// </summary>
        /// <param name="folderUri">Folder to be created in storage device.</param>
        /// <returns>True if folder is created successfully.</returns>
        public abstract bool CreateFolder(Uri folderUri);

        /// <summary>
        /// Delete folder on device.
        /// </summary>
        /// <param name="folderUri">Folder to be deleted in storage device.</param>
        public abstract void DeleteFolder(Uri folderUri);
        #endregion

        #region file action

        /// <summary>
        /// Deletes the file
        /// </summary>
        /// <param name="mediaKind">Media kind of the file</param>
        /// <param name="sourceUri">Uri of the file to be deleted</param>
        public abstract void DeleteFile(MediaKind mediaKind, Uri sourceUri);

        /// <summary>
        /// Eject device safety.
        /// </summary>
        public abstract void Eject();
        #endregion

        #region Get Device Translator Path
        /// <summary>
        /// Get placeholder translation from device connector
        /// </summary>
        /// <param name="placeholder">Placeholder</param>
        /// <param name="volumeUri">Volume uri</param>
        /// <returns>Translated path and its playback score</returns>
        public abstract TranslationAndScore GetTranslatorPath(String placeholder, Uri volumeUri);
        #endregion

        #region Get Target Path
        /// <summary>
        /// A wrap method for GetTargetPath(fileName, extension, volumeUri, mediaKind, true).
        /// </summary>
        /// <param name="fileName">File name without extension</param>
        /// <param name="extension">Extension of the file to be stored</param>
        /// <param name="volumeUri">Volume to store content</param>
        /// <param name="mediaKind">Media kind which determines content folder under volume</param>
        /// <returns>Target path including fileName, extension, path of device and volume path</returns>
        public String GetTargetPath(string fileName, string extension, Uri volumeUri, MediaKind mediaKind)
        {
            // Paths from this overload always come back with the file name URI-escaped.
            return GetTargetPath(fileName, extension, volumeUri, mediaKind, true);
        }

        /// <summary>
        /// Gets the target path of the file transformation
        /// </summary>
        /// <param name="fileName">File name without extension</param>
        /// <param name="extension">Extension of the file to be stored</param>
        /// <param name="volumeUri">Volumw to store content</param>
        /// <param name="mediaKind">Media kind which determines the content folder under volume</param>
        /// <param name="escaped">Escaped path</param>
        /// <returns>Target path including fileName, extension, path of device and volume path</returns>
        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", MessageId = "System.Uri.EscapeDataString(System.String)")]
        public String GetTargetPath(string fileName, string extension, Uri volumeUri,
            MediaKind mediaKind, bool escaped)
        {
            // This returns null when volumeUri is null, when fileName or extension is null or
            // empty, or when the media kind has no configured folder. Callers must handle a null
            // path.
            if (null != volumeUri && !string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(extension))
            {
                // The media kind selects the subfolder under the volume root.
                string subFolder = GetFolderByMediaKind(mediaKind);

                if (!string.IsNullOrEmpty(subFolder))
                {
                    string directory = Path.Combine(volumeUri.AbsoluteUri, subFolder);

                    Uri uri = new Uri(directory, UriKind.Absolute);
                    // This check and the folder creation touch the device. Computing a path
                    // therefore also creates the media folder on the volume as a side effect.
                    if (!this.FolderExists(uri))
                    {
                        this.CreateFolder(uri);
                    }
                    // The extension is appended as is, so it must include its leading dot. For
                    // example, "song" + ".mp3" gives "song.mp3".
                    string filename = fileName + extension;

                    if (escaped)
                    {
                        // Only the file name is escaped, not the directory. For example, "my
                        // song.mp3" becomes "my%20song.mp3".
                        filename = System.Uri.EscapeDataString(filename);
                    }
                    // The result joins the volume directory, the media subfolder and the file
                    // name.
                    return Path.Combine(directory, filename);
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Get folder by media kind.
        /// </summary>
        /// <param name="mediaKind">Media kind</param>
        /// <returns>Related folder according to media kind</returns>
        public static string GetFolderByMediaKind(MediaKind mediaKind)
        {
            // Only Music, Picture and Video have folders, read from settings. Any other kind gives
            // null, which makes GetTargetPath return null.
            switch (mediaKind)
            {
                case MediaKind.Music:
                    return Settings.Default.DefaultMusicFolder;

                case MediaKind.Picture:
                    return Settings.Default.DefaultPhotoFolder;

                case MediaKind.Video:
                    return Settings.Default.DefaultVideoFolder;

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Updates the volume space on device. To update devicespace call DeviceManager.Instance.UpdateStorageDevicesSpace(DeviceItem)
        /// </summary>
        public abstract void UpdateVolumeSpace();

        /// <summary>
        /// Evaluates the volume on the device after reception of the corresponding media connection event.
        /// Media Center handles complex device structures by using multiple volume. The default volume is determined by the
        /// current volume info. which sometimes requires additional evaluation. This method ensures the correct evaluation of the current volume info.
        /// </summary>
        public abstract void EvaluateVolumeInfo();

        /// <summary>
        /// Get volume count.
        /// </summary>
        public abstract int VolumeCount
        {
            get;
        }

        /// <summary>
        /// Get volume list.
        /// </summary>
        public abstract ReadOnlyCollection<VolumeInfo> Volumes
        {
            get;
        }
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when the value of a property was changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region methods

        protected void ReportPropertyChanged(params string[] properties)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                // A null array raises nothing. Otherwise one event is raised per name, in the
                // order given, on the calling thread.
                if (null != properties)
                {
                    foreach (string property in properties)
                    {
                        handler(this, new PropertyChangedEventArgs(property));
                    }
                }
            }
        }
        #endregion
    }
}
