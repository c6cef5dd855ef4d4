/*
 * Wraps one connected device reached through COM device and file-system interfaces, and carries
 * out its file, folder, volume and eject operations. The constructor retries TryInitDeviceItem to
 * read the name, identifiers, capabilities, device type, volumes and scan lists. The volumes
 * collection is guarded by syncObject. CalculateVolumeSpace rebuilds it and UpdateVolumeSpace
 * refreshes it in place, and both end by recomputing FreeSpace and TotalSpace. The public CopyFile
 * routes a copy through file-system calls or a stream copy, and DealwithInternalException turns
 * its failures into MediaTransferException codes. Existence checks read and fill a static path
 * cache that all instances share, guarded by lockDictionary.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Xml;
using DeviceConnectorLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Extensions;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;
using Ellemex.Library;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using NMCoFoundationLib;
using NMDataServicesLib;

#endregion

namespace Ellemex.DeviceManagerLibrary
{
    #region MoveitDeviceItem

    /// <summary>
    /// The item is filled from the device at construction and refreshed later through
    /// EvaluateVolumeInfo, UpdateVolumeSpace and UpdateDeviceCapabilities. A URI counts as on this
    /// device when DeviceManager.GetRootUri maps it to DeviceUri, and as on the PC when it is a
    /// file URI. Copies are only allowed between one of each. IsUSBDevice switches three things:
    /// volume file paths, how folders are created, and whether free space is refreshed after
    /// writes.
    /// </summary>
    public class MoveitDeviceItem : DeviceItem
    {
        #region constants

        /// <summary>
        /// Maximum number of Delete attempts InternalDeleteFile makes for one file.
        /// </summary>
        private const int TIMES_DELETE = 10;
        /// <summary>
        /// Pause in milliseconds after each failed delete attempt. With TIMES_DELETE at 10, a file
        /// that never deletes costs ten pauses, 10 × 300 = 3000 ms, before InternalDeleteFile gives
        /// up without an error.
        /// </summary>
        private const int INTERVAL_DELETE = 300;

        #endregion

        #region Field

        /// <summary>
        /// Lock for reading and rebuilding volumes in CalculateVolumeSpace, UpdateVolumeSpace,
        /// VolumeCount and Volumes. The init code, SearchStandardFile and HasOtherFolderExceptDCIM
        /// iterate volumes without it.
        /// </summary>
        private object syncObject = new object();
        /// <summary>
        /// Volumes in display order: internal-flash volumes by total size descending, then the rest
        /// by total size descending. CalculateVolumeSpace replaces the contents wholesale, while
        /// UpdateVolumeSpace only changes FreeSpace on the VolumeInfo objects already here.
        /// </summary>
        private Collection<VolumeInfo> volumes = new Collection<VolumeInfo>();
        /// <summary>
        /// Maps single capability flags to a DeviceType for GetDeviceType, which takes the first
        /// entry whose flag is set in DeviceCapabilities. A device with several of these flags gets
        /// whichever matching entry the dictionary enumerates first. A device with none of them
        /// makes GetDeviceType throw.
        /// </summary>
        private readonly static Dictionary<NMDevS_DEVICE_CAPABILITIES, DeviceType> deviceTypeMap =
            new Dictionary<NMDevS_DEVICE_CAPABILITIES, DeviceType>
            { 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_RIM, DeviceType.Rim}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_NOKIA, DeviceType.Nokia}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_S60, DeviceType.SEPhone}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_PSP, DeviceType.PSP}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_PMP, DeviceType.PortableMediaPlayer}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_PDA, DeviceType.Pda},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_HANDHELD, DeviceType.MassStorage}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE, DeviceType.DigitalCamera}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_VIDEOCAPTURE, DeviceType.Camcorder}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_REMOVABLE_STORAGE_MEDIUM, DeviceType.CD},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_IPHONE, DeviceType.IPhone},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_IPOD, DeviceType.IPod}, 
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_PWG, DeviceType.WifiDevice},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_CLOUD, DeviceType.CloudStorage},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_COMPUTER, DeviceType.PCStorage},
                {NMDevS_DEVICE_CAPABILITIES.NMDevS_DEVICE_CAPABILITY_UPnP, DeviceType.UPnP}
            };

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// DeviceUri is set here and again inside each attempt. Construction blocks on
        /// InitDeviceItem, so creating an item for an unresponsive device holds the calling thread
        /// through all the retries.
        /// </summary>
        public MoveitDeviceItem(Uri deviceUri)
            : base(deviceUri)
        {
            DeviceUri = deviceUri;
            InitDeviceItem(deviceUri);
        }

        /// <summary>
        /// check the device info.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InitDeviceItem(Uri deviceUri)
        {
            // because deviceInfo may be released by driver, because it is removed from system.
            // so we need try several times to assert.
            int times = 0;
            // At most three attempts. Each failed attempt is followed by an 800 ms sleep, whether
            // TryInitDeviceItem returned false or threw, and that includes the third. A device
            // that never initialises therefore holds the caller for about 3 × 800 = 2400 ms plus
            // the COM calls. The item then keeps whatever values the last attempt managed to set.
            while (times < 3)
            {
                times++;
                try
                {
                    // before deviceInfo has been initialized, DeviceManager needs it when EvaluateVolumeInfo 
                    // is called, so we should set DeviceUri member first.
                    DeviceUri = deviceUri;
                    // HasMultipleKindVolumes and DeviceStatus are reset at the start of every
                    // attempt, so values from an earlier, partly successful attempt don't carry
                    // over. CalculateVolumeSpace sets HasMultipleKindVolumes again.
                    HasMultipleKindVolumes = false;
                    DeviceStatus = NMDevS_EVENT_TYPE.NMDevS_EventType_None;
                    if (TryInitDeviceItem(deviceUri))
                    {
                        Trace.TraceInformation("Init deviceItem successfully!");
                        break;
                    }

                    Trace.TraceInformation("Init deviceItem: wait for again");
                    Thread.Sleep(800);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    Thread.Sleep(800);
                }
            }
        }

        /// <summary>
        /// check the device info.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool TryInitDeviceItem(Uri deviceUri)
        {
            // The three COM objects are held in locals so that the finally block can release each
            // one that was obtained, whichever step fails.
            INMDevSDeviceInfo deviceInfo = null;
            INMDevSWPDDeviceInfo wpdDeviceInfo = null;
            INMDSDirectory directory = null;
            bool isInit = false;

            try
            {
                // get name of device
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(deviceUri);
                if (directory != null)
                {
                    Name = directory.GetDisplayNameForId(null, 0);

                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        // capabilities
                        int capabilities;
                        // DeviceCapabilities must be stored before GetDeviceType runs further
                        // down, because GetDeviceType tests its bits.
                        deviceInfo.GetTypeCapabilities(out capabilities);
                        DeviceCapabilities = capabilities;

                        // get deviceID
                        if (HasDeviceUniqueIdentifier)
                        {
                            DeviceId = deviceInfo.GetUniqueIdentifier();
                        }
                        else
                        {
                            DeviceId = deviceInfo.GetHeuristicIdentifier();
                        }

                        // get typeID and methodID
                        string methodId;
                        // DeviceId, chosen above between the unique and the heuristic identifier,
                        // is the key GetDeviceIndexFolders looks up below. GetTypeIdentifier
                        // returns the type id and hands back the method id through its out
                        // parameter. TypeId then drives the device-type decision further down.
                        string typeId = deviceInfo.GetTypeIdentifier(out methodId);
                        TypeId = typeId;
                        MethodId = methodId;

                        //get device url and parse
                        try
                        {
                            // The device URL is optional, and a missing dictionary or key leaves
                            // DeviceUrl unchanged. A value that is not a valid URI makes the Uri
                            // constructor throw. This inner catch only traces it, so
                            // initialisation goes on.
                            INMCFStringStringDictionary dict = deviceInfo.GetMetaData();
                            if (dict != null)
                            {
                                string deviceUrl = dict.GetValue("NMDevS_Metedata_DeviceUrl");
                                if (deviceUrl != null)
                                {
                                    DeviceUrl = new Uri(deviceUrl);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                        }

                        // can support createStream on device
                        CanSupportCreateStreamOnDevice = GetStreamCreatingCapability();
                        //can support placeholder translator
                        PlaceholderTranslator = GetPlaceholderTranslator();

                        // DeviceType is assigned here only when this common setting is 0; with any
                        // other value it keeps what it already had. The TypeId prefix test comes
                        // first. The name test follows, used only when TypeId is null or empty.
                        // GetDeviceType comes last, and it throws when no capability bit matches,
                        // which fails the whole attempt.
                        if (Olymp.Sdk.Properties.CommonSettings.Instance.SupportShowAppleDevice == 0)
                        {
                            if (TypeId != null && TypeId.StartsWith("VID_05ac", StringComparison.OrdinalIgnoreCase))
                            {
                                DeviceType = DeviceType.AppleDevice;
                            }
                            else
                            {
                                // The name is upper-cased with the invariant culture. A device
                                // with no TypeId whose name contains one of the three listed
                                // words, in any case, is therefore classed like the TypeId prefix
                                // case.
                                if (TypeId.IsNullOrEmpty() && !Name.IsNullOrEmpty() && (Name.ToUpperInvariant().Contains("APPLE") || Name.ToUpperInvariant().Contains("IPHONE") || Name.ToUpperInvariant().Contains("IPAD")))
                                {
                                    DeviceType = DeviceType.AppleDevice;
                                }
                                else
                                {
                                    DeviceType = GetDeviceType();
                                }
                            }
                        }

                        // CalculateVolumeSpace traces its own errors. It clears the list before
                        // collecting carriers, so a failure during enumeration leaves volumes
                        // empty.
                        CalculateVolumeSpace(deviceInfo);

                        if (volumes.Count > 0)
                        {
                            // The first entry in the ordered list is the largest internal-flash
                            // volume by total size when there is one, otherwise the largest other
                            // volume.
                            InternalCurrentVolumeInfo = volumes[0];
                            // Initialization counts as successful only when at least one volume
                            // was found and nothing below throws. A device with no reported
                            // volumes makes InitDeviceItem retry.
                            isInit = true;
                        }

                        // Scan lists are set only for device URIs whose text starts with wpd. A
                        // failure anywhere in this block is traced by the inner catch and does not
                        // change isInit.
                        if (deviceUri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                wpdDeviceInfo = UriAccessFactory.GetAccessorForId<INMDevSWPDDeviceInfo>(directory, null);
                                if (wpdDeviceInfo != null)
                                {
                                    Dictionary<string, string> indexFolders = new Dictionary<string, string>();
                                    // When saved settings exist for this DeviceId, each configured
                                    // volume gets its saved Folders value and every other volume
                                    // gets the whitelist. Without saved settings, every volume
                                    // gets the whitelist.
                                    if (GetDeviceIndexFolders(DeviceId, indexFolders))
                                    {
                                        // SetScanList takes a volume index, and here it is the
                                        // position in volumes sorted by URI text, not the position
                                        // in the volumes list. Both loops below use this sorted
                                        // order. The query is deferred, so FindIndex, Count and
                                        // ElementAt each sort again.
                                        var sortedValues = volumes.OrderBy(volume => volume.Uri.AbsoluteUri);
                                        foreach (var indexFolder in indexFolders)
                                        {
                                            string files = indexFolder.Value;
                                            if (!files.IsNullOrEmpty())
                                            {
                                                // Example: a saved Folders value of A:B becomes A:B:
                                                // before it is sent, and an empty value is passed on
                                                // unchanged.
                                                files += ":";
                                            }
                                            // A volume matches a saved entry when the serialized
                                            // VolumeDescriptor built from its URI equals the entry
                                            // key, which is the VolumeDescription attribute read
                                            // from the settings file. Saved entries that match no
                                            // volume are skipped.
                                            int index = sortedValues.FindIndex(item => VolumeDescriptor.TryFromDriveName(item.Uri.AbsoluteUri).Serialize() == indexFolder.Key);
                                            if (index >= 0)
                                            {
                                                wpdDeviceInfo.SetScanList(index, files);
                                            }
                                        }
                                        // Second pass: every sorted volume whose serialized
                                        // descriptor is not a key in the saved settings receives
                                        // the whitelist instead.
                                        for (int i = 0; i < sortedValues.Count(); i++)
                                        {
                                            if (!indexFolders.ContainsKey(VolumeDescriptor.TryFromDriveName(sortedValues.ElementAt(i).Uri.AbsoluteUri).Serialize()))
                                            {
                                                // TrimEnd followed by one colon makes the whitelist
                                                // end in exactly one colon, e.g. A:B:: and A:B both
                                                // become A:B:.
                                                wpdDeviceInfo.SetScanList(i, Olymp.Sdk.Properties.CommonSettings.Instance.DeviceScannerWhitelist.TrimEnd(':') + ":");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no usable saved settings, indices 0 to
                                        // volumes.Count - 1 all get the whitelist. This covers the
                                        // same indices as the sorted order, since both have one
                                        // entry per volume.
                                        for (int i = 0; i < volumes.Count(); i++)
                                        {
                                            wpdDeviceInfo.SetScanList(i, Olymp.Sdk.Properties.CommonSettings.Instance.DeviceScannerWhitelist.TrimEnd(':') + ":");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                MHStackTrace.Instance.Trace(ex);
                            }
                        }

                        // SearchStandardFile has no catch of its own. An exception from its
                        // directory walk reaches the outer catch below, which sets isInit back to
                        // false even when volumes were found.
                        SearchStandardFile();
                    }
                }

                // FileSystemOperations is opened from DeviceUri even when no directory or device
                // info was obtained, and the instance keeps it for later copies and deletes. An
                // exception here also turns the attempt into a failure.
                FileSystemOperations = UriAccessFactory.OpenUriAs<INMDSFileSystemOperations>(DeviceUri);
                Trace.Assert(FileSystemOperations != null);

                // file system capabilities
                if (FileSystemOperations != null)
                {
                    DeviceFSCapabilities = FileSystemOperations.GetCapabilities();
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                isInit = false;
            }
            finally
            {
                // FinalReleaseComObject drops the wrapper's whole reference count at once, so none
                // of these objects may be used after this block.
                if (wpdDeviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(wpdDeviceInfo);
                }
                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }

            return isInit;
        }

        /// <summary>
        /// A path counts as local exactly when it is a file-scheme URI. CopyOnFileSysEx pairs this
        /// with IsPathOnCurrentDevice to pick the copy direction.
        /// </summary>
        private static bool IsPathOnPC(Uri uri)
        {
            return uri.IsFile;
        }

        /// <summary>
        /// A URI belongs to this device when it is not a file URI and DeviceManager.GetRootUri maps
        /// it to a URI equal to DeviceUri. A URI on another connected device therefore counts as
        /// neither the PC nor this device.
        /// </summary>
        private bool IsPathOnCurrentDevice(Uri uri)
        {
            if (uri.IsFile)
            {
                return false;
            }
            Uri volumeUri = DeviceManager.GetRootUri(uri);
            return DeviceUri == volumeUri;
        }

        /// <summary>
        /// Collects the mapped type of every map entry whose flag HasBits finds in
        /// DeviceCapabilities, and returns the first. Example: a device reporting both the
        /// still-image and the video-capture flags gets DigitalCamera or Camcorder, whichever entry
        /// the map yields first. No match throws NotImplementedException, which TryInitDeviceItem
        /// treats as a failed attempt.
        /// </summary>
        private DeviceType GetDeviceType()
        {
            var typeList = from item in deviceTypeMap
                           where HasBits(DeviceCapabilities, (int)item.Key)
                           select item.Value;
            if (typeList == null || typeList.Count() < 1)
            {
                throw new NotImplementedException("Unknown Device Type");
            }
            return typeList.First();
        }

        /// <summary>
        /// Sums TotalSpace over volumes. Enumerable.Sum over long values is checked, so a total
        /// that overflows throws and is recorded as 0. The change notification is raised in finally
        /// either way. Both callers hold syncObject while this runs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CalculateTotalSpace()
        {
            try
            {
                TotalSpace = volumes.Sum(volume => volume.TotalSpace);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                TotalSpace = 0;
            }
            finally
            {
                ReportPropertyChanged("TotalSpace");
            }
        }

        /// <summary>
        /// Recomputes FreeSpace as the sum over all volumes and picks, by type, the volume with the
        /// most free space. The HardDisk-typed maximum goes to MaxFlashFreeSpaceVolumeInfo and the
        /// Internal_Flash-typed one to MaxMemoryFreeSpaceVolumeInfo. Each stays null when no volume
        /// of that type exists.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CalculateFreeSpace()
        {
            try
            {
                long maxFlashVolumeFreeSpace = 0;
                long maxMemoryVolumeFreeSpace = 0;
                // The maxima are picked afresh, so a volume that is gone is no longer one of them.
                VolumeInfo maxFlashVolume = null;
                VolumeInfo maxMemoryVolume = null;
                FreeSpace = 0;

                foreach (VolumeInfo volume in volumes)
                {
                    // The <= comparison makes ties go to the later volume. Two HardDisk volumes
                    // with 5 GB free each leave the second one as the maximum.
                    if (volume.VolumeInfoType == NMDevVolumeType.NMDevVolume_HardDisk && maxFlashVolumeFreeSpace <= volume.FreeSpace)
                    {
                        maxFlashVolumeFreeSpace = volume.FreeSpace;
                        maxFlashVolume = volume;
                        Trace.Assert(maxFlashVolumeFreeSpace != 0);
                    }

                    if (volume.VolumeInfoType == NMDevVolumeType.NMDevVolume_Internal_Flash && maxMemoryVolumeFreeSpace <= volume.FreeSpace)
                    {
                        maxMemoryVolumeFreeSpace = volume.FreeSpace;
                        maxMemoryVolume = volume;
                        Trace.Assert(maxMemoryVolumeFreeSpace != 0);
                    }

                    FreeSpace += volume.FreeSpace;
                }
                MaxFlashFreeSpaceVolumeInfo = maxFlashVolume;
                MaxMemoryFreeSpaceVolumeInfo = maxMemoryVolume;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                // On failure FreeSpace becomes 0, but the two maximum-volume properties keep their
                // previous values, because they are only assigned after the loop completes.
                FreeSpace = 0;
            }
            finally
            {
                ReportPropertyChanged("FreeSpace");
            }
        }

        /// <summary>
        /// Rebuilds volumes from the device's data carriers under syncObject. Each carrier becomes
        /// a VolumeInfo with a URI, an optional file path, a description, free space and total
        /// space. Carriers with zero total space are dropped unless their URI starts with wia. The
        /// caller owns deviceInfo, and the enumerator and carriers are released here.
        /// GetDataCarrierInfoList sits outside the try, so an exception from it reaches the caller.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CalculateVolumeSpace(INMDevSDeviceInfo deviceInfo)
        {
            Debug.Assert(deviceInfo != null);
            INMDevSDataCarrierInfoList enumerator = deviceInfo.GetDataCarrierInfoList();
            INMDevSDataCarrierInfo2 dataCarrierInfo = null;
            try
            {
                lock (syncObject)
                {
                    // The list is cleared before enumeration and collected volumes are added only
                    // after the loop finishes. A failure during the loop therefore leaves volumes
                    // empty.
                    volumes.Clear();

                    Collection<VolumeInfo> fixedVolumes = new Collection<VolumeInfo>();
                    Collection<VolumeInfo> removableVolumes = new Collection<VolumeInfo>();
                    while (enumerator.MoveNext())
                    {
                        dataCarrierInfo = enumerator.GetCurrent() as INMDevSDataCarrierInfo2;
                        if (dataCarrierInfo != null)
                        {
                            VolumeInfo volume = new VolumeInfo();
                            // The URI gets a trailing separator. UpdateVolumeSpace builds the same
                            // form when it matches carriers to these volumes, so the two places
                            // must stay in step.
                            volume.Uri = new Uri(dataCarrierInfo.GetUri().AddTrailingAltDirectorySeparator());
                            if (volume.Uri != null && IsUSBDevice)
                            {
                                // Only USB devices get a local file path, which VolumeIdPathMapper
                                // translates from the volume URI.
                                volume.FilePath = VolumeIdPathMapper.TranslateToFileUri(volume.Uri);
                            }
                            string description = dataCarrierInfo.GetVolumeDescription();
                            if (!string.IsNullOrEmpty(description))
                            {
                                volume.VolumeDisplayName = description;
                            }

                            int blockSize;
                            int blockCount;
                            dataCarrierInfo.GetRemainingSpace(out blockSize, out blockCount);
                            // Both factors are widened to long before multiplying, because block
                            // size times block count can exceed int. Example: 4096-byte blocks ×
                            // 1,000,000 blocks = 4,096,000,000 bytes.
                            volume.FreeSpace = Convert.ToInt64(blockSize) * Convert.ToInt64(blockCount);
                            dataCarrierInfo.GetTotalSpace(out blockSize, out blockCount);
                            volume.TotalSpace = Convert.ToInt64(blockSize) * Convert.ToInt64(blockCount);

                            // A volume that reports no total space is skipped, except when its URI
                            // starts with wia; such a volume is kept even at zero size.
                            if (volume.TotalSpace > 0 || volume.Uri.AbsoluteUri.StartsWith("wia", StringComparison.OrdinalIgnoreCase))
                            {
                                NMDevVolumeType volumeType = NMDevVolumeType.NMDevVolume_Undefined;
                                dataCarrierInfo.GetVolumeType(out volumeType);
                                // HasFixedMemory is only ever switched on here, never off. Once
                                // any refresh has seen internal flash, it stays true for this item
                                // even after that volume is gone.
                                if (!HasFixedMemory)
                                {
                                    HasFixedMemory = (volumeType == NMDevVolumeType.NMDevVolume_Internal_Flash);
                                }
                                volume.VolumeInfoType = volumeType;
                                bool isWritable = false;
                                dataCarrierInfo.IsWritable(out isWritable);
                                volume.IsWritable = isWritable;

                                // A volume counts as fixed device memory exactly when its type is
                                // Internal_Flash. All other types, including HardDisk and
                                // Undefined, go to the removable group.
                                volume.IsDeviceFixedMemory = volumeType == NMDevVolumeType.NMDevVolume_Internal_Flash;
                                if (volume.IsDeviceFixedMemory)
                                {
                                    fixedVolumes.Add(volume);
                                }
                                else
                                {
                                    removableVolumes.Add(volume);
                                }
                            }

                            // The local is nulled atomically before the release. The finally block
                            // releases dataCarrierInfo when it is non-null, so without this the
                            // same carrier would be released a second time.
                            INMDevSDataCarrierInfo2 dataCarrierInfo2 = Interlocked.Exchange(ref dataCarrierInfo, null);
                            Marshal.ReleaseComObject(dataCarrierInfo2);
                        }
                    }

                    // Both groups are sorted by TotalSpace, largest first, and all fixed volumes
                    // come before any removable one. Example: internal volumes of 8 GB and 16 GB
                    // plus a removable 32 GB volume end up in the order 16 GB internal, 8 GB
                    // internal, 32 GB.
                    var sortedFixedVolumes = from item in fixedVolumes
                                             orderby item.TotalSpace descending
                                             select item;

                    var sortedRemovableVolumes = from item in removableVolumes
                                                 orderby item.TotalSpace descending
                                                 select item;

                    foreach (var volume in sortedFixedVolumes)
                    {
                        volumes.Add(volume);
                    }

                    foreach (var volume in sortedRemovableVolumes)
                    {
                        volumes.Add(volume);
                    }

                    // Free space is computed before total space. Both raise their property-changed
                    // notifications while syncObject is still held.
                    CalculateFreeSpace();
                    CalculateTotalSpace();

                    // HasMultipleKindVolumes is true only when the item has fixed memory and at
                    // least one volume in the list is not fixed memory.
                    HasMultipleKindVolumes = false;
                    if (volumes.Count > 0 && HasFixedMemory)
                    {
                        foreach (var volume in volumes)
                        {
                            if (!volume.IsDeviceFixedMemory)
                            {
                                HasMultipleKindVolumes = true;
                                break;
                            }
                        }
                    }

                    IsKwikDevice = false;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                // The enumerator is released once. dataCarrierInfo is non-null here only when an
                // exception interrupted the loop after GetCurrent and before the exchange above.
                if (enumerator != null)
                {
                    Marshal.ReleaseComObject(enumerator);
                }
                if (dataCarrierInfo != null)
                {
                    Marshal.ReleaseComObject(dataCarrierInfo);
                }
            }
        }

        /// <summary>
        /// Copies a local file to this device by file-system copy. A device that can't write throws
        /// InvalidOperationException, which the public CopyFile maps to OperationNotSupport. When
        /// CanSupportCopyToFileSysOperation is false, nothing is copied and resultPath keeps its
        /// incoming value. Metadata is written before the copy and the thumbnail after it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CopyFileFromPC(string sourcePath, string targetPath, IUIMediaItem mediaItem, int flags,
                INMDSProgressCallback callback, ref string resultPath)
        {
            if (!CanWrite)
            {
                throw new InvalidOperationException("The device can't support write.");
            }

            Trace.TraceInformation("Copy File From PC source: {0}, Target: {1}", sourcePath, targetPath);

            if (CanSupportCopyToFileSysOperation)
            {
                if (ResultNameMayDiffer)
                {
                    // IgnoreResultName is added when ResultNameMayDiffer is set. The name actually
                    // used comes back in resultPath only through the Ex call below.
                    flags |= (int)NMDevS_CopyOnFileSysFlags.NMDevS_COFSF_IgnoreResultName;
                }

                if (mediaItem == null)
                {
                    mediaItem = new GenericMediaItem(sourcePath);
                }

                // copy any metadata
                WriteMetaDataToDevice(sourcePath, mediaItem, resultPath);

                // WriteMetaDataToDevice above received resultPath as the caller passed it, before
                // the copy could change it. WriteThumbnailToDevice below receives the value the
                // copy hands back.
                try
                {
                    if (FileSystemOperations2 != null)
                    {
                        FileSystemOperations2.CopyOnFileSysEx(null, sourcePath, null, targetPath, flags, callback, ref resultPath);
                    }
                    else
                    {
                        // Without the second interface, the bracket-escaped target path itself is
                        // taken as the place the file ended up.
                        resultPath = targetPath;
                        FileSystemOperations.CopyOnFileSys(null, sourcePath, null, targetPath, flags, callback);
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                    throw;
                }

                // The thumbnail is only written once the copy above has succeeded.
                WriteThumbnailToDevice(mediaItem, resultPath);
            }
        }

        /// <summary>
        /// Writes the item's thumbnail to the copied file as PNG through the WPD device info. Only
        /// video and photo items whose thumbnail differs from DefaultThumbnail are written. A
        /// thumbnail that is not a BitmapSource becomes null under the cast and makes
        /// BitmapFrame.Create throw. That failure, like any other here, is only traced, so a
        /// thumbnail problem never fails the copy.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void WriteThumbnailToDevice(IUIMediaItem mediaItem, string resultPath)
        {
            INMDevSWPDDeviceInfo deviceInfo = null;
            INMDSDirectory directory = null;

            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(DeviceUri);
                if (directory != null)
                {
                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSWPDDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        if ((mediaItem.MediaKind == MediaKind.Video || mediaItem.MediaKind == MediaKind.Photo)
                            && mediaItem.Thumbnail != null && mediaItem.Thumbnail != mediaItem.DefaultThumbnail)
                        {
                            // The PNG is encoded into memory, and a StreamAdapter built over that
                            // MemoryStream is what the device receives.
                            MemoryStream stream = new MemoryStream();
                            System.Windows.Media.Imaging.PngBitmapEncoder encoder =
                                new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(
                                System.Windows.Media.Imaging.BitmapFrame.Create(
                                    mediaItem.Thumbnail as System.Windows.Media.Imaging.BitmapSource));
                            encoder.Save(stream);
                            StreamAdapter streamAdapter = new StreamAdapter(stream);
                            if (streamAdapter != null)
                            {
                                deviceInfo.WriteThumbnail(resultPath, streamAdapter);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Builds a string-to-variant dictionary of the item's metadata and writes it to resultPath
        /// on the device through the WPD device info. Title and rating go in for every kind. Audio
        /// adds album, artist, genre, year, duration, track number and stream values. Photos add
        /// width and height. Video adds duration, size, and both video and audio stream values.
        /// Every failure is only traced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void WriteMetaDataToDevice(string sourcePath, IUIMediaItem mediaItem, string resultPath)
        {
            INMDevSWPDDeviceInfo deviceInfo = null;
            INMDSDirectory directory = null;

            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(DeviceUri);
                if (directory != null)
                {
                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSWPDDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        if (mediaItem == null)
                        {
                            mediaItem = new GenericMediaItem(sourcePath);
                        }

                        var dict = new NMCoFoundationLib.NMCFStringVariantDictionaryClass();
                        if (dict != null)
                        {
                            dict.SetValue("NMDS.MetaData.Title", mediaItem.Title);
                            dict.SetValue("NMDS.UserData.Rating", mediaItem.Rating);
                            if (mediaItem.MediaKind == MediaKind.Audio)
                            {
                                dict.SetValue("NMDS.MetaData.Album", mediaItem.Album);
                                dict.SetValue("NMDS.MetaData.Creator", mediaItem.Artist);
                                dict.SetValue("NMDS.MetaData.AlbumArtist", mediaItem.AlbumArtist);
                                dict.SetValue("NMDS.MetaData.Genre", mediaItem.Genre);
                                dict.SetValue("NMDS.MetaData.ProductionYear", mediaItem.ProductionYear);
                                // Duration is stored as TotalSeconds, a double, so 3 min 25.5 s is
                                // written as 205.5.
                                dict.SetValue("NMDS.MetaData.Duration",
                                              mediaItem.Duration.TotalSeconds);
                                dict.SetValue("NMDS.MetaData.TrackNumber", mediaItem.TrackNumber);

                                var audioKeys = new IPropertyKey[]
                                                {
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AverageBitrate),
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AudioSampleRate),
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannelCount)
                                                };
                                // Stream values come from GetProperties, and each one is written
                                // only when present with the expected boxed type. The as int? cast
                                // yields null for any other boxed type such as long, so such a
                                // value is left out without notice; AspectRatio and FrameRate
                                // below are read as double? the same way.
                                var audioMetadata = GetProperties(mediaItem, audioKeys, StreamTypeAudio);
                                if (audioMetadata != null)
                                {
                                    int? audioAverageBitrate = audioMetadata.TryGetObject(audioKeys[0]) as int?;
                                    if (audioAverageBitrate != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.BitRate", audioAverageBitrate);
                                    }
                                    int? samplingRate = audioMetadata.TryGetObject(audioKeys[1]) as int?;
                                    if (samplingRate != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.SamplingRate", samplingRate);
                                    }
                                    int? channel = audioMetadata.TryGetObject(audioKeys[2]) as int?;
                                    if (channel != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.NumberOfChannels", channel);
                                    }
                                }
                            }
                            else if (mediaItem.MediaKind == MediaKind.Photo)
                            {
                                dict.SetValue("Width", mediaItem.Width);
                                dict.SetValue("Height", mediaItem.Height);
                            }
                            else if (mediaItem.MediaKind == MediaKind.Video)
                            {
                                // For video files the bitrates go under VideoBitrate and
                                // AudioBitrate, while audio files use NMDS.MetaData.BitRate. The
                                // sampling-rate and channel keys are shared by both kinds.
                                dict.SetValue("NMDS.MetaData.Duration", mediaItem.Duration.TotalSeconds);
                                dict.SetValue("Width", mediaItem.Width);
                                dict.SetValue("Height", mediaItem.Height);
                                var videoKeys = new IPropertyKey[]
                                                        {
                                                            PropertyKeyFactory.Create(PredefinedPropertyKey.AspectRatio),
                                                            PropertyKeyFactory.Create(PredefinedPropertyKey.AverageBitrate),
                                                            PropertyKeyFactory.Create(PredefinedPropertyKey.VideoStreamNumber),
                                                            PropertyKeyFactory.Create(PredefinedPropertyKey.FrameRate)
                                                        };
                                var videoMetadata = GetProperties(mediaItem, videoKeys, StreamTypeVideo);
                                if (videoMetadata != null)
                                {
                                    double? aspectRatio = videoMetadata.TryGetObject(videoKeys[0]) as double?;
                                    if (aspectRatio != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.AspectRatio", aspectRatio);
                                    }
                                    int? videoAverageBitrate = videoMetadata.TryGetObject(videoKeys[1]) as int?;
                                    if (videoAverageBitrate != null)
                                    {
                                        dict.SetValue("VideoBitrate", videoAverageBitrate);
                                    }
                                    int? videoStreamNumber = videoMetadata.TryGetObject(videoKeys[2]) as int?;
                                    if (videoStreamNumber != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.StreamNumber", videoStreamNumber);
                                    }
                                    double? videoFrameRate = videoMetadata.TryGetObject(videoKeys[3]) as double?;
                                    if (videoFrameRate != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.FrameRate", videoFrameRate);
                                    }
                                }
                                var audioKeys = new IPropertyKey[]
                                                {
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AverageBitrate),
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AudioSampleRate),
                                                    PropertyKeyFactory.Create(PredefinedPropertyKey.AudioChannelCount)
                                                };

                                var audioMetadata = GetProperties(mediaItem, audioKeys, StreamTypeAudio);
                                if (audioMetadata != null)
                                {
                                    int? audioAverageBitrate = audioMetadata.TryGetObject(audioKeys[0]) as int?;
                                    if (audioAverageBitrate != null)
                                    {
                                        dict.SetValue("AudioBitrate", audioAverageBitrate);
                                    }
                                    int? audioSampleRate = audioMetadata.TryGetObject(audioKeys[1]) as int?;
                                    if (audioSampleRate != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.SamplingRate", audioSampleRate);
                                    }
                                    int? audioChannelCount = audioMetadata.TryGetObject(audioKeys[2]) as int?;
                                    if (audioChannelCount != null)
                                    {
                                        dict.SetValue("NMDS.MetaData.NumberOfChannels", audioChannelCount);
                                    }
                                }
                            }

                            // The dictionary is written even when only title and rating were set,
                            // as happens for media kinds other than the three handled above.
                            deviceInfo.WriteMetadata(resultPath, dict);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Reads the requested keys from the global metadata store for the item's URI. It returns
        /// the container of the first stream whose StreamType equals streamType, ignoring case.
        /// With no stream type, or no matching stream, it returns the general metadata. It returns
        /// null when the store has nothing or throws. A null item or keySet throws
        /// ArgumentNullException before the try.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static IPropertyContainer GetProperties(IMediaItem item, IPropertyKey[] keySet, string streamType)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (keySet == null)
                throw new ArgumentNullException("keySet");

            try
            {
                // keep orginal prior
                var readKeySet = new List<IPropertyKey>();
                readKeySet.AddRange(keySet);
                // StreamType is appended after the caller's keys, so the caller's indices into
                // keySet still line up, and the loop below finds it at readKeySet.Count - 1.
                if (!string.IsNullOrEmpty(streamType)) readKeySet.Add(PropertyKeyFactory.Create(PredefinedPropertyKey.StreamType));

                MediaPath signature = new MediaPath(item.Uri, false);
                IObjectMetadata metadata = GlobalMetadataProvider.GetMetadata(signature, readKeySet, item.FileModificationTime, GmdsUpdate.NoUpdate);
                if (metadata != null)
                {
                    IPropertyContainer streamMetadata = null;
                    if (!string.IsNullOrEmpty(streamType))
                    {
                        // Example: for a file with streams [VIDEO, AUDIO], a request for AUDIO
                        // stops at index 1. A request for IMAGE finds no match, so streamMetadata
                        // ends as null and the general container is returned.
                        for (int streamIndex = 0; streamIndex < metadata.StreamCount; streamIndex++)
                        {
                            streamMetadata = metadata.GetStreamMetadata(streamIndex);
                            string currentStreamType = streamMetadata.TryGetObject(readKeySet[readKeySet.Count - 1]) as string;
                            if (streamType.Equals(currentStreamType, StringComparison.OrdinalIgnoreCase)) break;
                            streamMetadata = null;
                        }
                    }
                    return streamMetadata != null ? streamMetadata : metadata.GeneralMetadata;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return null;
        }

        /// <summary>
        /// Copies from this device to the PC. The Ex call is used only when the device supports
        /// copying to the local file system and the second interface exists. Otherwise resultPath
        /// is set to the target path and the plain copy runs. Errors go on to the private CopyFile.
        /// </summary>
        private void CopyFileToPC(string sourcePath, string targetPath, int flags,
                INMDSProgressCallback callback, ref string resultPath)
        {
            if (CanSupportCopyToLocalFSOperation && FileSystemOperations2 != null)
            {
                FileSystemOperations2.CopyOnFileSysEx(null, sourcePath, null, targetPath, flags, callback, ref resultPath);
            }
            else
            {
                resultPath = targetPath;
                FileSystemOperations.CopyOnFileSys(null, sourcePath, null, targetPath, flags, callback);
            }
        }

        /// <summary>
        /// Runs one copy, then refreshes free space when the target is on this non-USB device.
        /// Exactly one side must be a file URI, and file-to-file copies trip the assert. COM errors
        /// and InvalidOperationException go back to the public CopyFile. Any other exception is
        /// traced and swallowed, so the caller sees success.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CopyFile(Uri sourceUri, Uri targetUri, IUIMediaItem mediaItem, int flags,
                INMDSProgressCallback callback, ref string resultPath, bool isUseStreamCopy)
        {
            Trace.Assert(!(sourceUri.Scheme == Uri.UriSchemeFile && targetUri.Scheme == Uri.UriSchemeFile));

            try
            {
                // The public CopyFile always passes false, so StreamCopy runs there only when the
                // device lacks file-system copy support.
                bool isUseCopyOnFileSys = !isUseStreamCopy && CanSupportFileSysOperation;
                if (isUseCopyOnFileSys)
                {
                    CopyOnFileSysEx(sourceUri, targetUri, mediaItem, flags, callback, ref resultPath);
                }
                else
                {
                    StreamCopy(sourceUri, targetUri, callback);
                }

                // USB devices skip this refresh, as they do in DeleteFile and DeleteFolder.
                if (!IsUSBDevice && IsPathOnCurrentDevice(targetUri))
                {
                    // Update Free Space of Device
                    UpdateVolumeSpace();
                }
            }
            catch (COMException ex)
            {
                // On a cancelled copy the partly written target is removed. On the device it goes
                // through DeleteFile; on the PC it goes through File.Delete. Every COM error is
                // then handed on, so that the public CopyFile maps it to CopyCanceled or IOFailed.
                const int ERROR_CANCELLED = unchecked((int)(0x80042232));

                if (ex.ErrorCode == ERROR_CANCELLED)
                {
                    if (IsPathOnCurrentDevice(targetUri))
                    {
                        if (FileExists(targetUri))
                        {
                            // mediaItem is null when a copy from the PC was given none.
                            DeleteFile(mediaItem != null ? mediaItem.MediaKind : MediaKind.Unknown, targetUri);
                        }
                    }
                    else
                    {
                        // A partial file on the PC is deleted only when the target is an existing
                        // file URI. A failure to delete it is traced and does not replace the
                        // original COM error.
                        if (targetUri.IsFile && File.Exists(targetUri.LocalPath))
                        {
                            try
                            {
                                File.Delete(targetUri.LocalPath);
                            }
                            catch (Exception exception)
                            {
                                MHStackTrace.Instance.Trace(exception);
                            }
                        }
                    }
                }
                throw;
            }
            catch (InvalidOperationException)
            {
                // An unsupported copy mode or a device that can't write comes out as
                // OperationNotSupport.
                throw;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        /// <summary>
        /// Copies by reading the source stream in 16384-byte chunks, writing them to a target
        /// stream opened with write access, and reporting progress after each chunk. It returns
        /// without copying when the target is on this device and CanWrite is false. Failures are
        /// traced and not rethrown, and errors inside the loop reach the caller only through the
        /// callback, so CopyFile treats them as success.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void StreamCopy(Uri sourceUri, Uri targetUri, INMDSProgressCallback callback)
        {
            long readSumLength = 0;
            string fileName = string.Empty;
            IStream sourceStream = null;
            IStream destStream = null;
            INMDSCreateStream streamCreator = null;
            INMDSCreateStream streamTargetCreator = null;

            const int STREAM_BUFFER_SIZE = 16384; // must be <short.MaxValue

            try
            {
                if (IsPathOnCurrentDevice(targetUri))
                {
                    if (!CanWrite)
                    {
                        return;
                    }
                }

                // Either creator can be missing. A missing source stream makes Stat throw into the
                // outer catch, and a missing target stream makes Write throw into the inner catch.
                streamCreator = UriAccessFactory.OpenUriAs<INMDSCreateStream>(sourceUri);
                if (streamCreator != null)
                {
                    sourceStream = streamCreator.CreateStream();
                }

                streamTargetCreator = UriAccessFactory.OpenUriAs<INMDSCreateStream>(targetUri);
                if (streamTargetCreator != null)
                {
                    destStream = streamTargetCreator.CreateStreamEx((int)NMDevS_CreateStreamFlags.NMDevS_CSF_WriteAccess, 0);
                }
                unsafe
                {
                    System.Runtime.InteropServices.ComTypes.STATSTG stat = new System.Runtime.InteropServices.ComTypes.STATSTG();
                    stat.cbSize = 0;
                    // cbSize from Stat is the total the loop runs to and the total passed to the
                    // callback.
                    sourceStream.Stat(out stat, 0);

                    int readLength = 0;
                    int writeLength = 0;
                    // The byte counts live in locals whose addresses are passed as raw pointers.
                    // Such locals sit on the stack and don't move, so no fixed statement is
                    // needed.
                    IntPtr readLengthPointer = new IntPtr(&readLength);
                    IntPtr writeLengthPointer = new IntPtr(&writeLength);

                    byte[] buffer = new byte[STREAM_BUFFER_SIZE];
                    fileName = sourceUri.ToString();

                    try
                    {
                        do
                        {
                            // Each pass reads up to 16384 bytes, and the native call stores the
                            // count in readLength through readLengthPointer. Only that many bytes
                            // are written, and the count actually written is added to the running
                            // total. A source that ends before its reported size fails the copy.
                            sourceStream.Read(buffer, STREAM_BUFFER_SIZE, readLengthPointer);
                            // Example: a 40000-byte source takes three passes of 16384, 16384 and
                            // 7232 bytes, with progress 16384, 32768 and 40000. An empty source
                            // runs one pass: it reads 0, 0 < 0 is false, it writes 0 bytes,
                            // reports 0 of 0 and stops.
                            if (readLength == 0 && readSumLength < stat.cbSize)
                            {
                                throw new EndOfStreamException();
                            }

                            destStream.Write(buffer, readLength, writeLengthPointer);
                            readSumLength += writeLength;
                            if (callback != null)
                            {
                                // The sizes are cast to int for the callback, so the reported
                                // values are only exact for sources below int.MaxValue bytes.
                                callback.Progress((int)readSumLength, (int)stat.cbSize, fileName, 0);
                            }

                        }
                        while (readSumLength < stat.cbSize);

                    }
                    catch (Exception e)
                    {
                        MHStackTrace.Instance.Trace(e);
                        if (callback != null)
                        {
                            //copy failed, the target which has been copied has been deleted by native in copy failed.
                            //because resultPath has been overrided to FILE_NOT_FOUND
                            callback.Progress((int)readSumLength, (int)stat.cbSize, fileName, unchecked((int)0x80040012));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                // The source creator gets a single ReleaseComObject, while the other three objects
                // get FinalReleaseComObject.
                if (streamCreator != null)
                {
                    Marshal.ReleaseComObject(streamCreator);
                }

                if (streamTargetCreator != null)
                {
                    Marshal.FinalReleaseComObject(streamTargetCreator);
                }

                if (sourceStream != null)
                {
                    Marshal.FinalReleaseComObject(sourceStream);
                }

                if (destStream != null)
                {
                    Marshal.FinalReleaseComObject(destStream);
                }
            }
        }

        /// <summary>
        /// Chooses the copy direction. Both paths are passed as absolute URI text with any [ or ]
        /// percent-escaped, e.g. a[1].jpg becomes a%5B1%5D.jpg. Device to PC goes to CopyFileToPC
        /// and PC to device goes to CopyFileFromPC. Anything else, such as device to device, throws
        /// InvalidOperationException.
        /// </summary>
        private void CopyOnFileSysEx(Uri sourceUri, Uri targetUri, IUIMediaItem mediaItem, int flags,
                INMDSProgressCallback callback, ref string resultPath)
        {
            string sourcePath = sourceUri.AbsoluteUri;
            string targetPath = targetUri.AbsoluteUri;
            //it is not support "[]" from 8.2.
            //http://stackoverflow.com/questions/1723851/copy-file-with-square-brackets-in-its-name
            sourcePath = sourcePath.Replace("[", "%5B").Replace("]", "%5D");
            targetPath = targetPath.Replace("[", "%5B").Replace("]", "%5D");

            if (IsPathOnCurrentDevice(sourceUri) && IsPathOnPC(targetUri))
            {
                CopyFileToPC(sourcePath, targetPath, flags, callback, ref resultPath);
            }
            else if (IsPathOnPC(sourceUri) && IsPathOnCurrentDevice(targetUri))
            {
                CopyFileFromPC(sourcePath, targetPath, mediaItem, flags, callback, ref resultPath);
            }
            else
            {
                throw new InvalidOperationException("not support to copy file this mode.");
            }
        }
        /// <summary>
        /// Deletes one device file without recursion, after the same bracket escaping as
        /// CopyOnFileSysEx. It retries up to TIMES_DELETE times, pausing INTERVAL_DELETE ms after
        /// each failure. After the last failed attempt it returns without throwing, so callers
        /// can't tell a deleted file from one that stayed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InternalDeleteFile(Uri sourceUri)
        {
            string sourcePath = sourceUri.AbsoluteUri;
            //it is not support "[]" from 8.2.
            //http://stackoverflow.com/questions/1723851/copy-file-with-square-brackets-in-its-name
            sourcePath = sourcePath.Replace("[", "%5B").Replace("]", "%5D");
            int times = 0;
            while (times < TIMES_DELETE)
            {
                times++;
                try
                {
                    FileSystemOperations.Delete(null, sourcePath, (int)NMDevS_DeleteOnFileSysFlags.NMDevS_DOFSF_NoRecursion);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                    Thread.Sleep(INTERVAL_DELETE);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Creates a single folder after trimming trailing slashes, so .../Music/ becomes
        /// .../Music. When directory names may differ and the second interface exists,
        /// CreateDirectoryEx is called with IgnoreResultName outside the try. Its errors therefore
        /// propagate, and it returns true whenever the call doesn't throw. Otherwise a failing
        /// CreateDirectory is traced and gives false.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool RealCreateFolder(string folderPath)
        {
            if (!IsDeviceConnected(this))
            {
                return false;
            }

            folderPath = folderPath.TrimEnd(Path.AltDirectorySeparatorChar);

            if (DirectoryNameMayDiffer && FileSystemOperations2 != null)
            {
                string resultPath = string.Empty;
                FileSystemOperations2.CreateDirectoryEx(null, folderPath,
                              (int)NMDevS_CreateDirectoryFlags.NMDevS_CDF_IgnoreResultName, ref resultPath);
                return true;
            }

            try
            {
                FileSystemOperations.CreateDirectory(null, folderPath, 0);
                return true;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the folder only when FolderExists reports it missing, then stores the creation
        /// result in the shared cache under the folder's OriginalString. A later FolderExists
        /// returns that stored result without asking the device. A folder that already exists
        /// returns true and leaves the cache untouched.
        /// </summary>
        private bool CheckAndCreateFolder(Uri folderUri)
        {
            bool result; 
            if (!FolderExists(folderUri))
            {
                // Creation and cache update run together under lockDictionary, so cache readers on
                // any item wait for the device call to finish.
                lock (lockDictionary)
                {
                    result = RealCreateFolder(folderUri.AbsoluteUri);
                    if (fileAndFolderPathDictionary.ContainsKey(folderUri.OriginalString))
                    {
                        fileAndFolderPathDictionary[folderUri.OriginalString] = result;
                    }
                    else
                    {
                        fileAndFolderPathDictionary.Add(folderUri.OriginalString, result);
                    }
                }
            }
            else
            {
                return true;
            }

            return result;
        }

        /// <summary>
        /// Reports whether DeviceUri can be opened as a stream creator. The object is only probed
        /// and is released at once.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool GetStreamCreatingCapability()
        {
            INMDSCreateStream streamCreator = null;
            bool canCreateStream = false;

            try
            {
                streamCreator = UriAccessFactory.OpenUriAs<INMDSCreateStream>(DeviceUri);
                if (streamCreator != null)
                {
                    canCreateStream = true;
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (streamCreator != null)
                {
                    Marshal.FinalReleaseComObject(streamCreator);
                }
            }

            return canCreateStream;
        }

        /// <summary>
        /// Returns the placeholder translator for DeviceUri, or null when it can't be opened.
        /// NotImplementedException is logged as information and other exceptions are traced as
        /// errors. The returned COM object is not released here, because the caller keeps it in
        /// PlaceholderTranslator.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private INMDevSPlaceholderTranslator GetPlaceholderTranslator()
        {
            INMDevSPlaceholderTranslator translator = null;
            try
            {
                translator = UriAccessFactory.OpenUriAs<INMDevSPlaceholderTranslator>(DeviceUri);
            }
            catch (System.NotImplementedException ex)
            {
                Trace.TraceInformation(ex.ToString());
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return translator;
        }

        #endregion

        #region Common Helper Methods

        private static bool IsDeviceConnected(DeviceItem device)
        {
            return device != null;
        }

        /// <summary>
        /// Turns a known exception type into a thrown MediaTransferException, and returns false
        /// only for types it doesn't recognise, which callers then trace. The tests run in order,
        /// which matters for subclasses of IOException. FileNotFoundException and
        /// DirectoryNotFoundException map to FileNotFound, PathTooLongException to ArgumentInvalid
        /// and FileLoadException to AccessDenied, all before the general IOException test.
        /// ArgumentNullException counts as ArgumentInvalid.
        /// </summary>
        private static bool DealwithInternalException(Exception ex)
        {
            Trace.TraceInformation(ex.ToString());
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.FileNotFound,
                };
            }
            else if (ex is ArgumentException || ex is PathTooLongException)
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.ArgumentInvalid,
                };
            }
            else if (ex is UnauthorizedAccessException || ex is FileLoadException)
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.AccessDenied,
                };
            }
            else if (ex is InvalidOperationException)
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.OperationNotSupport,
                };
            }
            else if (ex is IOException)
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.IOFailed,
                };
            }

            // COM errors map to CopyCanceled for the cancel code and to IOFailed for every other
            // code.
            var comException = ex as COMException;
            if (comException != null)
            {
                const int ERROR_CANCELLED = unchecked((int)(0x80042232));

                MediaTransferErrorCode errorCode;
                if (comException.ErrorCode == ERROR_CANCELLED)
                {
                    Trace.TraceInformation("Abort by user");
                    errorCode = MediaTransferErrorCode.CopyCanceled;
                }
                else
                {
                    errorCode = MediaTransferErrorCode.IOFailed;
                }
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = errorCode,
                };
            }

            // Last check: exceptions that the library helpers classify as COM or IO related become
            // IOFailed. Anything else returns false.
            if (ex.IsSmmComException() || ex.IsSmmIORelatedException())
            {
                throw new MediaTransferException(ex.ToString(), ex)
                {
                    ErrorCode = MediaTransferErrorCode.IOFailed,
                };
            }

            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Stream type names, compared ignoring case with the StreamType value of each stream in
        /// GetProperties.
        /// </summary>
        public const string StreamTypeImage = "IMAGE";
        public const string StreamTypeAudio = "AUDIO";
        public const string StreamTypeVideo = "VIDEO";

        /// <summary>
        /// Refreshes only DeviceCapabilities from the device, and a null URI is ignored. COM errors
        /// are not caught; they reach the caller after the objects are released.
        /// </summary>
        public override void UpdateDeviceCapabilities(Uri deviceUri)
        {
            if (deviceUri == null)
            {
                return;
            }

            INMDSDirectory directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(deviceUri);
            if (directory != null)
            {
                try
                {
                    INMDevSDeviceInfo deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        try
                        {
                            int capabilities = 0;
                            deviceInfo.GetTypeCapabilities(out capabilities);
                            DeviceCapabilities = capabilities;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(deviceInfo);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Answers from the shared cache when it has an entry for folderUri.OriginalString,
        /// otherwise asks the device and caches the answer. Known exceptions are rethrown as
        /// MediaTransferException through DealwithInternalException. Other failures are traced,
        /// nothing is cached and false is returned. A cached answer stays until
        /// UpdatePathDictionary, ClearPathDictionary or CheckAndCreateFolder changes it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override bool FolderExists(Uri folderUri)
        {
            if (folderUri == null)
            {
                throw new ArgumentNullException("folderUri");
            }

            if (!IsDeviceConnected(this))
            {
                return false;
            }

            lock (lockDictionary)
            {
                bool folderExists = false;
                if (fileAndFolderPathDictionary.ContainsKey(folderUri.OriginalString))
                {
                    return fileAndFolderPathDictionary[folderUri.OriginalString];
                }

                INMDSDirEntryBasicInfo entryBasicInfo = null;
                try
                {
                    entryBasicInfo = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(folderUri);
                    // The entry opens for files and folders alike, so the directory attribute
                    // decides the answer, and a file at this path is cached as false.
                    if (entryBasicInfo != null)
                    {
                        Trace.TraceInformation("FolderExists: Folder Path == {0} exists.'", folderUri);
                        folderExists = ((entryBasicInfo.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_Directory) != 0);
                        if (!fileAndFolderPathDictionary.ContainsKey(folderUri.OriginalString))
                        {
                            fileAndFolderPathDictionary.Add(folderUri.OriginalString, folderExists);
                        }
                        return folderExists;
                    }
                    else
                    {
                        // A path that can't be opened is cached as missing, so repeated checks for
                        // an absent folder skip the device.
                        if (!fileAndFolderPathDictionary.ContainsKey(folderUri.OriginalString))
                        {
                            fileAndFolderPathDictionary.Add(folderUri.OriginalString, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!DealwithInternalException(ex))
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
                finally
                {
                    if (entryBasicInfo != null)
                    {
                        Marshal.FinalReleaseComObject(entryBasicInfo);
                        entryBasicInfo = null;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works like FolderExists but counts any entry, file or folder, as existing. It keys the
        /// shared cache by Uri.ToString(), whereas FolderExists and CheckAndCreateFolder key by
        /// OriginalString. The two strings can differ for the same Uri.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override bool FileExists(Uri filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            if (!IsDeviceConnected(this))
            {
                return false;
            }

            lock (lockDictionary)
            {
                if (fileAndFolderPathDictionary.ContainsKey(filePath.ToString()))
                {
                    return fileAndFolderPathDictionary[filePath.ToString()];
                }

                INMDSDirEntryBasicInfo entryBasicInfo = null;
                try
                {
                    entryBasicInfo = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(filePath);
                    if (entryBasicInfo != null)
                    {
                        Trace.TraceInformation("FileExists: filePath Path == {0} exists.'", filePath);
                        if (!fileAndFolderPathDictionary.ContainsKey(filePath.ToString()))
                        {
                            fileAndFolderPathDictionary.Add(filePath.ToString(), true);
                        }
                        return true;
                    }
                    else
                    {
                        if (!fileAndFolderPathDictionary.ContainsKey(filePath.ToString()))
                        {
                            fileAndFolderPathDictionary.Add(filePath.ToString(), false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!DealwithInternalException(ex))
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
                finally
                {
                    if (entryBasicInfo != null)
                    {
                        Marshal.FinalReleaseComObject(entryBasicInfo);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets or adds a cache entry for an exact path string. Callers must use the string form
        /// the lookups use: OriginalString for folders, ToString() for files.
        /// </summary>
        public static void UpdatePathDictionary(string path, bool exists)
        {
            lock (lockDictionary)
            {
                if (fileAndFolderPathDictionary.ContainsKey(path))
                {
                    fileAndFolderPathDictionary[path] = exists;
                    return;
                }
                fileAndFolderPathDictionary.Add(path, exists);
            }
        }

        /// <summary>
        /// True when the path has any cached entry, whether that entry says existing or missing.
        /// </summary>
        public static bool IsPathExistInDictionary(string path)
        {
            lock (lockDictionary)
            {
                return fileAndFolderPathDictionary.ContainsKey(path);
            }
        }

        /// <summary>
        /// Empties the cache for every device item at once, since the dictionary is static.
        /// </summary>
        public static void ClearPathDictionary()
        {
            lock (lockDictionary)
            {
                fileAndFolderPathDictionary.Clear();
            }
        }

        /// <summary>
        /// Copies between the PC and this device and returns where the file ended up, starting from
        /// targetUri.AbsoluteUri. A null target throws before anything else. Errors from the
        /// private CopyFile are converted here: the cancel COM code gives CopyCanceled, other COM
        /// codes give IOFailed, and InvalidOperationException gives OperationNotSupport.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override string CopyFile(Uri sourceUri, Uri targetUri, IUIMediaItem mediaItem,
                int options, INMDSProgressCallback callback)
        {
            if (targetUri == null)
            {
                throw new ArgumentNullException("targetUri");
            }

            string resultPath = targetUri.AbsoluteUri;

            if (!IsDeviceConnected(this))
            {
                return resultPath;
            }

            try
            {
                Trace.TraceInformation("Copy File Start..");
                CopyFile(sourceUri, targetUri, mediaItem, options, callback, ref resultPath, false);
            }
            catch (Exception ex)
            {
                if (!DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
            finally
            {
                Trace.TraceInformation("Copy File End. source path == " + sourceUri + "\n target path == " + targetUri);
            }

            return resultPath;
        }

        /// <summary>
        /// Hands the callback to the device's WPD info object when one can be obtained. Failures
        /// are only traced, and the info and directory objects are released before returning.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void SetWPDCallback(DeviceConnectorLib.IDCProgressCallback callback)
        {
            INMDevSWPDDeviceInfo wpdInfo = null;
            INMDSDirectory directory = null;

            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(DeviceUri);
                if (directory != null)
                {
                    wpdInfo = UriAccessFactory.GetAccessorForId<INMDevSWPDDeviceInfo>(directory, null);
                    if (wpdInfo != null)
                    {
                        wpdInfo.SetWPDCallback(callback);
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (wpdInfo != null)
                {
                    Marshal.FinalReleaseComObject(wpdInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Returns true only when this call created the folder; a folder that already exists gives
        /// false without touching the device. A null folderUri throws ArgumentNullException from
        /// FolderExists, before the try. USB devices create the folder in one step. Other devices
        /// walk the path from the root and create each missing ancestor in turn.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override bool CreateFolder(Uri folderUri)
        {
            bool folderCreated = false;

            if (!IsDeviceConnected(this) || FolderExists(folderUri))
            {
                return folderCreated;
            }

            try
            {
                if (IsUSBDevice)
                {
                    // FolderExists then reads the entry CheckAndCreateFolder has just written to
                    // the cache, so the result equals the creation result without a second device
                    // query.
                    CheckAndCreateFolder(folderUri);
                    folderCreated = FolderExists(folderUri);
                }
                else
                {
                    if (folderUri == null)
                    {
                        throw new ArgumentNullException("folderUri");
                    }

                    Uri rootUri = DeviceManager.GetRootUri(folderUri);

                    // Each pass appends the next path segment to the previous URI. Segments[0] is
                    // the leading slash and is skipped, and segments keep their own trailing
                    // slash. Example: segments Music/ and Rock give .../Music/ first and
                    // .../Music/Rock next. The walk returns false at the first ancestor that can't
                    // be created.
                    for (int index = 1; index < folderUri.Segments.Length; index++)
                    {
                        // set path without '/' at last
                        rootUri = new Uri(rootUri.OriginalString.AddTrailingAltDirectorySeparator() + folderUri.Segments[index]);

                        // Create folder recursively
                        if (!CheckAndCreateFolder(rootUri))
                        {
                            return false;
                        }
                    }
                    folderCreated = FolderExists(folderUri);
                }

                if (folderCreated && folderUri != null)
                {
                    // The cache is set to true only after FolderExists has confirmed the folder.
                    UpdatePathDictionary(folderUri.OriginalString, true);
                }
            }
            catch (DirectoryNotFoundException notFoundException)
            {
                MHStackTrace.Instance.Trace(notFoundException);
                folderCreated = false;
            }
            catch (IOException ioEx)
            {
                MHStackTrace.Instance.Trace(ioEx);
                folderCreated = false;
            }
            catch (Exception ex)
            {
                // Exceptions that IsComException accepts end here with no trace, and the result is
                // false. Other exceptions go through DealwithInternalException, which may rethrow
                // them as MediaTransferException.
                if (!ex.IsComException() && !DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            return folderCreated;
        }

        /// <summary>
        /// Deletes a folder recursively, but only when the device reports CanDeleteDirectory and
        /// the folder is on this device; otherwise it returns without doing anything. Non-USB
        /// devices then refresh free space. The shared path cache is not updated here.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void DeleteFolder(Uri folderUri)
        {
            if (null == folderUri)
            {
                throw new ArgumentNullException("folderUri");
            }

            if (!IsDeviceConnected(this))
            {
                return;
            }

            try
            {
                Trace.TraceInformation("Delete Folder Start.");

                if (HasBits(DeviceFSCapabilities, (int)NMDevS_FileSysCapabilities.NMDevS_FSC_CanDeleteDirectory)
                    && IsPathOnCurrentDevice(folderUri))
                {
                    FileSystemOperations.Delete(null, folderUri.AbsoluteUri,
                        (int)NMDevS_DeleteOnFileSysFlags.NMDevS_DOFSF_DoDeletesRecursively);
                    if (!IsUSBDevice)
                    {
                        UpdateVolumeSpace();
                    }
                }
            }
            catch (Exception ex)
            {
                if (!DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
        }

        /// <summary>
        /// Deletes one file through InternalDeleteFile when the device reports CanDeleteObject and
        /// the file is on this device. A missing capability also trips the assert before the try.
        /// InternalDeleteFile swallows its own failures, so only errors from the checks or the
        /// space refresh reach DealwithInternalException.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void DeleteFile(MediaKind mediaKind, Uri sourceUri)
        {
            if (!IsDeviceConnected(this))
            {
                return;
            }

            Trace.Assert(HasBits(DeviceFSCapabilities, (int)NMDevS_FileSysCapabilities.NMDevS_FSC_CanDeleteObject));

            try
            {
                Trace.TraceInformation("Delete File Start.");

                if (HasBits(DeviceFSCapabilities, (int)NMDevS_FileSysCapabilities.NMDevS_FSC_CanDeleteObject)
                    && IsPathOnCurrentDevice(sourceUri))
                {
                    InternalDeleteFile(sourceUri);

                    if (!IsUSBDevice)
                    {
                        UpdateVolumeSpace();
                    }
                }
            }
            catch (Exception ex)
            {
                if (!DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
            finally
            {
                Trace.TraceInformation("Delete File End. File Path == {0}.", sourceUri);
            }
        }

        /// <summary>
        /// Asks the device control object to remove the device identified by DeviceUri. Failures
        /// are only traced, and the caller gets no result either way.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void Eject()
        {
            INMDSDeviceControl deviceControl = null;
            try
            {
                deviceControl = UriAccessFactory.OpenUriAs<INMDSDeviceControl>(DeviceUri);

                if (deviceControl != null)
                {
                    deviceControl.SafelyRemoveDevice(DeviceUri.AbsoluteUri);

                    Trace.TraceInformation("Eject device: " + DeviceUri.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                if (deviceControl != null)
                {
                    Marshal.FinalReleaseComObject(deviceControl);
                }
            }
        }

        /// <summary>
        /// Returns an empty translation with score 0 when no translator exists. With a translator,
        /// a null volumeUri throws ArgumentNullException. The catch passes it to
        /// DealwithInternalException, so it reaches the caller as a MediaTransferException with
        /// ArgumentInvalid. Unrecognised failures are traced and return score 0 with an empty path.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override TranslationAndScore GetTranslatorPath(string placeholder, Uri volumeUri)
        {
            int score = 0;
            string resultPath = string.Empty;

            try
            {
                if (PlaceholderTranslator == null)
                {
                    score = 0;
                }
                else
                {
                    if (volumeUri == null)
                    {
                        throw new ArgumentNullException("volumeUri");
                    }
                    // translate placeholder into a file path (score is the number of consumed characters for 
                    // ranking placeholders with common substrings)
                    score = PlaceholderTranslator.Translate(placeholder, volumeUri.AbsoluteUri, out resultPath);
                }
            }
            catch (Exception ex)
            {
                if (!DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            return new TranslationAndScore()
            {
                Translation = resultPath,
                Score = score,
            };
        }

        /// <summary>
        /// Re-reads capabilities and rebuilds volumes. It then makes MaxFlashFreeSpaceVolumeInfo
        /// the current volume, or MaxMemoryFreeSpaceVolumeInfo when the first is null; with
        /// neither, the current volume becomes null. The Volumes change is announced in finally
        /// even when the refresh failed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void EvaluateVolumeInfo()
        {
            INMDevSDeviceInfo deviceInfo = null;
            INMDSDirectory directory = null;

            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(DeviceUri);

                if (directory != null)
                {
                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        // capabilities
                        int capabilities;
                        deviceInfo.GetTypeCapabilities(out capabilities);
                        DeviceCapabilities = capabilities;
                        CalculateVolumeSpace(deviceInfo);

                        InternalCurrentVolumeInfo = MaxFlashFreeSpaceVolumeInfo != null ?
                            MaxFlashFreeSpaceVolumeInfo : MaxMemoryFreeSpaceVolumeInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            finally
            {
                ReportPropertyChanged("Volumes");

                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }

                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Refreshes the free space of volumes already in the list without rebuilding it. Each
        /// carrier is matched to the stored volume with the same normalised URI, and carriers with
        /// no match are ignored. Volumes whose carrier is gone keep their old free space. Totals
        /// are then recomputed under syncObject. Exceptions that IsComException accepts are dropped
        /// without trace.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override void UpdateVolumeSpace()
        {
            INMDevSDataCarrierInfo2 dataCarrierInfo = null;
            INMDSDirectory directory = null;
            INMDevSDeviceInfo deviceInfo = null;
            INMDevSDataCarrierInfoList enumerator = null;

            if (!IsDeviceConnected(this))
            {
                return;
            }

            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(DeviceUri);
                if (directory != null)
                {
                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        enumerator = deviceInfo.GetDataCarrierInfoList();
                        if (enumerator != null)
                        {
                            lock (syncObject)
                            {
                                while (enumerator.MoveNext())
                                {
                                    dataCarrierInfo = enumerator.GetCurrent() as INMDevSDataCarrierInfo2;
                                    if (dataCarrierInfo != null)
                                    {
                                        // The carrier URI gets the same trailing separator that
                                        // CalculateVolumeSpace adds, so it compares equal to the
                                        // stored Uri.
                                        var volume = (from item in volumes
                                                      where item.Uri == new Uri(dataCarrierInfo.GetUri().AddTrailingAltDirectorySeparator())
                                                      select item).FirstOrDefault();

                                        if (volume != null)
                                        {
                                            int blockSize;
                                            int blockCount;
                                            dataCarrierInfo.GetRemainingSpace(out blockSize, out blockCount);
                                            volume.FreeSpace = Convert.ToInt64(blockSize) * Convert.ToInt64(blockCount);
                                        }

                                        // The same exchange-then-release step as in
                                        // CalculateVolumeSpace, but with FinalReleaseComObject.
                                        INMDevSDataCarrierInfo2 dataCarrierInfo2 = Interlocked.Exchange(ref dataCarrierInfo, null);
                                        Marshal.FinalReleaseComObject(dataCarrierInfo2);
                                    }
                                }

                                CalculateFreeSpace();
                                CalculateTotalSpace();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.IsComException() && !DealwithInternalException(ex))
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    Marshal.ReleaseComObject(enumerator);
                }
                if (dataCarrierInfo != null)
                {
                    Marshal.ReleaseComObject(dataCarrierInfo);
                }
                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Scans the top level of every volume. It returns true at the first folder whose display
        /// name differs from DeviceManager.DCIMFolderName, ignoring case, or at the first entry
        /// marked as an actual file. Entries with neither attribute are ignored. A failing entry or
        /// volume is traced and skipped. The finally blocks still release the COM objects when true
        /// is returned from inside the loop.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override bool HasOtherFolderExceptDCIM()
        {
            foreach (var volume in volumes)
            {
                if (volume != null)
                {
                    INMDSDirectory directory = null;
                    INMCFStringEnumerator enumerator = null;
                    try
                    {
                        directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(volume.Uri);
                        enumerator = directory.EnumChildrenIds(0);
                        while (enumerator.MoveNext())
                        {
                            string id = enumerator.GetCurrent();
                            var entryInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntryBasicInfo>(directory, id);
                            if (entryInfo != null)
                            {
                                try
                                {
                                    if ((entryInfo.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_Directory) != 0)
                                    {
                                        INMDSDirectory entryDir = UriAccessFactory.GetAccessorForId<INMDSDirectory>(directory, id);
                                        if (entryDir != null)
                                        {
                                            // The entry directory is released as soon as its name
                                            // has been read, before the comparison decides the
                                            // result.
                                            string name = entryDir.GetDisplayNameForId(id, 0);
                                            Marshal.ReleaseComObject(entryDir);
                                            if (string.Compare(name, DeviceManager.DCIMFolderName, StringComparison.OrdinalIgnoreCase) != 0)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                    else if ((entryInfo.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_ActualFile) != 0)
                                    {
                                        return true;
                                    }
                                }
                                catch (Exception exception)
                                {
                                    MHStackTrace.Instance.Trace(exception);
                                    continue;
                                }
                                finally
                                {
                                    if (entryInfo != null)
                                    {
                                        Marshal.ReleaseComObject(entryInfo);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                        continue;
                    }
                    finally
                    {
                        if (enumerator != null)
                        {
                            Marshal.ReleaseComObject(enumerator);
                        }
                        if (directory != null)
                        {
                            Marshal.ReleaseComObject(directory);
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The count is taken under syncObject, so it never reflects a rebuild that is half done.
        /// </summary>
        public override int VolumeCount
        {
            get
            {
                lock (syncObject)
                {
                    return volumes.Count();
                }
            }
        }

        /// <summary>
        /// Returns a copy of the list made under syncObject, so a later rebuild doesn't change what
        /// the caller holds. The VolumeInfo objects themselves are shared, and UpdateVolumeSpace
        /// changes their FreeSpace in place.
        /// </summary>
        public override ReadOnlyCollection<VolumeInfo> Volumes
        {
            get
            {
                lock (syncObject)
                {
                    return new List<VolumeInfo>(volumes).AsReadOnly();
                }
            }
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Sets HasStandardFile to true when a digital-camera device whose URI starts with
        /// DCIMFolderName or wpd has, on any volume, a file with a non-empty source URI. It stops
        /// at the first volume that has one and never sets the flag to false.
        /// </summary>
        private void SearchStandardFile()
        {
            // just check DCIM folder status.
            if (IsDigitalCameraDevice)
            {
                if (DeviceUri.AbsoluteUri.StartsWith(DeviceManager.DCIMFolderName, StringComparison.OrdinalIgnoreCase) || DeviceUri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var volume in volumes)
                    {
                        if (SearchVolume(volume.Uri))
                        {
                            HasStandardFile = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SearchDirectory takes ownership of the directory and releases it, so nothing is released
        /// here.
        /// </summary>
        private static bool SearchVolume(Uri volumeUri)
        {
            INMDSDirectory directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(volumeUri);
            if (directory != null)
            {
                return SearchDirectory(directory);
            }

            return false;
        }

        /// <summary>
        /// Depth-first search for any file whose source URI is non-empty. A subdirectory's result
        /// overwrites found, and the walk stops at the first true. The directory passed in is
        /// released in finally, and each subdirectory opened here is released by the recursive call
        /// that receives it. Exceptions are not caught; they reach the caller after that release.
        /// </summary>
        private static bool SearchDirectory(INMDSDirectory directory)
        {
            bool found = false;

            try
            {
                INMCFStringEnumerator enumerator = directory.EnumChildrenIds(0);
                while (enumerator.MoveNext())
                {
                    string id = enumerator.GetCurrent();
                    INMDSDirEntryBasicInfo entryInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntryBasicInfo>(directory, id);
                    if (entryInfo != null)
                    {
                        try
                        {
                            if ((entryInfo.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_Directory) != 0)
                            {
                                INMDSDirectory entryDir = UriAccessFactory.GetAccessorForId<INMDSDirectory>(directory, id);
                                found = SearchDirectory(entryDir);
                            }
                            else
                            {
                                INMDSDirEntrySourceInfo entrySourceInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, id);

                                string entrySource = entrySourceInfo.GetUri();
                                Marshal.ReleaseComObject(entrySourceInfo);
                                found = (!string.IsNullOrEmpty(entrySource));
                            }
                        }
                        finally
                        {
                            if (entryInfo != null)
                            {
                                Marshal.ReleaseComObject(entryInfo);
                            }

                        }

                        if (found)
                        {
                            break;
                        }
                    }
                }

                if (enumerator != null)
                {
                    Marshal.ReleaseComObject(enumerator);
                }
            }
            finally
            {
                if (directory != null)
                {
                    Marshal.ReleaseComObject(directory);
                }
            }

            return found;
        }

        /// <summary>
        /// Path-to-existence cache shared by every MoveitDeviceItem and keyed by path string. true
        /// means the path was found or created; false means it was missing or its creation failed.
        /// Every access goes through lockDictionary.
        /// </summary>
        private static readonly Dictionary<string, bool> fileAndFolderPathDictionary = new Dictionary<string, bool>();
        /// <summary>
        /// Static lock for fileAndFolderPathDictionary. FolderExists and FileExists hold it during
        /// their device queries, so cache users on other items wait for those calls.
        /// </summary>
        private static object lockDictionary = new object();

        /// <summary>
        /// Reads the saved per-volume folder lists for deviceId from DevicesSettings.xml in the
        /// default library folder into indexFolders, keyed by VolumeDescription. The device element
        /// is named Id followed by the device id, so deviceId ABC123 is looked up at
        /// Settings/IdABC123. Returns false when the file, device element, IndexFolders element or
        /// Volume elements are missing, or on XmlException. Other exceptions reach the caller, such
        /// as Add throwing for a repeated VolumeDescription or an XPath error from a deviceId that
        /// can't form an element name.
        /// </summary>
        public static bool GetDeviceIndexFolders(string deviceId, Dictionary<string, string> indexFolders)
        {
            if (indexFolders == null)
            {
                return false;
            }

            const string deviceIdXmlNodeId = "Id";
            string deviceScannedXmlPath = Path.Combine(Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, "DevicesSettings.xml");
            try
            {
                if (!File.Exists(deviceScannedXmlPath))
                {
                    return false;
                }

                XmlDocument deviceInfoMappingXmlDocument = new XmlDocument();
                // A null XmlResolver stops Load from fetching external entities or DTDs that the
                // file refers to.
                deviceInfoMappingXmlDocument.XmlResolver = null;
                deviceInfoMappingXmlDocument.Load(deviceScannedXmlPath);

                var deviceNode = deviceInfoMappingXmlDocument.SelectSingleNode("Settings/" + deviceIdXmlNodeId + deviceId);
                if (deviceNode == null)
                {
                    return false;
                }

                var indexFoldersNode = deviceNode.SelectSingleNode("IndexFolders");
                if (indexFoldersNode.IsNullOrEmpty())
                {
                    return false;
                }

                // GetElementsByTagName searches all descendants, so Volume elements nested below
                // direct children of IndexFolders are read as well.
                XmlNodeList volumes = ((XmlElement)indexFoldersNode).GetElementsByTagName("Volume");
                if (volumes.IsNullOrEmpty())
                {
                    return false;
                }

                foreach (XmlNode node in volumes)
                {
                    XmlElement element = node as XmlElement;
                    string volumeDescription = element.GetAttribute("VolumeDescription");
                    if (volumeDescription != null)
                    {
                        string folders = element.GetAttribute("Folders");
                        indexFolders.Add(volumeDescription, folders);
                    }
                }
            }
            catch (XmlException ex)
            {
                Trace.TraceInformation(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes new Folders values for the Volume elements already saved for deviceId, then saves
        /// the file. Only volumes present in both the file and indexFolders change. Volumes in the
        /// dictionary that have no element are not added, and nothing is created when the device or
        /// IndexFolders element is missing. Returns true once saved, even when no attribute
        /// changed.
        /// </summary>
        public static bool SetDeviceIndexFolders(string deviceId, Dictionary<string, string> indexFolders)
        {
            if (indexFolders == null)
            {
                return false;
            }

            const string deviceIdXmlNodeId = "Id";
            string deviceScannedXmlPath = Path.Combine(Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, "DevicesSettings.xml");
            try
            {
                if (!File.Exists(deviceScannedXmlPath))
                {
                    return false;
                }

                XmlDocument deviceInfoMappingXmlDocument = new XmlDocument();
                deviceInfoMappingXmlDocument.XmlResolver = null;
                deviceInfoMappingXmlDocument.Load(deviceScannedXmlPath);

                var deviceNode = deviceInfoMappingXmlDocument.SelectSingleNode("Settings/" + deviceIdXmlNodeId + deviceId);
                if (deviceNode == null)
                {
                    return false;
                }

                var indexFoldersNode = deviceNode.SelectSingleNode("IndexFolders");
                if (indexFoldersNode == null)
                {
                    return false;
                }

                XmlNodeList volumes = ((XmlElement)indexFoldersNode).GetElementsByTagName("Volume");
                if (volumes == null)
                {
                    return false;
                }

                foreach (XmlNode node in volumes)
                {
                    XmlElement element = node as XmlElement;
                    string volumeDescription = element.GetAttribute("VolumeDescription");
                    if (volumeDescription != null)
                    {
                        string folders = string.Empty;
                        if (indexFolders.TryGetValue(volumeDescription, out folders))
                        {
                            element.SetAttribute("Folders", folders);
                        }
                    }
                }
                deviceInfoMappingXmlDocument.Save(deviceScannedXmlPath);
            }
            catch (XmlException ex)
            {
                Trace.TraceInformation(ex.Message);
                return false;
            }

            return true;
        }

        #endregion
    }

    #endregion
}
