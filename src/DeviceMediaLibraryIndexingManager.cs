/*
 * Keeps the device media library indexed. Devices passed to StartScanning are queued in
 * devicesToScan, and the head device's volumes are scanned by file scanner tasks, either over the
 * whole volume or, for MTP devices, over chosen folders. Each scan root is recorded in volumesUri.
 * OnTaskCompleted strikes roots off as scans finish and, once none remain, drops the head device
 * and schedules the next one. A DeviceFileMonitor turns file create, modify, rename and remove
 * events into update, thumbnail, rename and delete tasks, and RemoveFolders stops folder scans and
 * deletes their library folders.
 */
using Ellemex.DeviceMonitorLib;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Library.Diagnostics;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using Olymp.IndexingManager;
using Olymp.Sdk.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;

namespace Ellemex.DeviceManagerLibrary
{
    /// <summary>
    /// Singleton indexer for device volumes; all scanning state lives in this one instance, reached
    /// through Instance.
    /// </summary>
    public class DeviceMediaLibraryIndexingManager : IndexingManagerBase
    {
        /// <summary>
        /// Every device passed to StartScanning(device), each held once; StartScanning() rescans
        /// them all and StopScanningAndRemoveDevice drops one.
        /// </summary>
        private readonly List<DeviceItem> devices = new List<DeviceItem>();
        /// <summary>
        /// Devices waiting to be scanned, in arrival order; index 0 is the device whose volumes are
        /// being scanned. Changes to it lock on the list itself.
        /// </summary>
        private readonly List<DeviceItem> devicesToScan = new List<DeviceItem>();
        /// <summary>
        /// Root folders of file scans not yet finished, shared by device scans and AddIndexFolders.
        /// OnTaskCompleted removes one entry per finished scan and advances the device queue when
        /// the list becomes empty, so folder scans started by AddIndexFolders also hold back the
        /// next device.
        /// </summary>
        private readonly List<Uri> volumesUri = new List<Uri>();
        private readonly DeviceFileMonitor deviceFileMonitor;
        /// <summary>
        /// Set by StopScanningOnDevice for the device at the head of the queue, so that the next
        /// queue advance removes that device.
        /// </summary>
        private DeviceItem scanningDevice;

        private static readonly DeviceMediaLibraryIndexingManager instance;
        /// <summary>
        /// Gets the single instance of this class
        /// </summary>
        public static DeviceMediaLibraryIndexingManager Instance
        {
            get { return instance; }
        }
        /// <summary>
        /// Runs once before the type is first used, so Instance is set before any caller can read
        /// it.
        /// </summary>
        static DeviceMediaLibraryIndexingManager()
        {
            instance = new DeviceMediaLibraryIndexingManager();
            Trace.SetMark(typeof(DeviceMediaLibraryIndexingManager).FullName + " (.cctor)");
        }

        /// <summary>
        /// Private, so the static constructor's instance is the only one.
        /// Dispatcher.CurrentDispatcher returns, or creates, the dispatcher of the thread running
        /// this constructor, and the file monitor is bound to it.
        /// </summary>
        private DeviceMediaLibraryIndexingManager()
            : base()
        {
            Trace.SetMark(this.GetType().FullName + " (.ctor)");
            this.deviceFileMonitor = new DeviceFileMonitor(Dispatcher.CurrentDispatcher);
            this.deviceFileMonitor.FileChanged += this.fileMonitor_ItemsChanged;
        }

        protected override LibraryAdapter LibraryAdapter
        {
            get { return MediaLibraries.DeviceLibrary; }
        }

        public override void StartScanning()
        {
            // Stops current scanning through the base class before queuing every known device
            // again.
            this.StopScanning();
            foreach (var device in this.devices)
            {
                this.StartScanning(device);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void StartScanning(DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Recorded for later rescans by StartScanning() even if the device turns out to have
            // no usable volume.
            if (!this.devices.Contains(device))
            {
                this.devices.Add(device);
            }

            try
            {
                //Skip volumes without a drive name, they will not be indexed
                List<Uri> volumes = device.Volumes.Where(volume =>
                    !string.IsNullOrEmpty(LibraryPathHelper.GetDriveNamePart(volume.Uri))).Select(volume => volume.Uri).ToList();

                // The queue update and the first schedule run inside the library adapter's Invoke
                // at Normal priority; any exception from the volume filter or the Invoke is
                // traced, not rethrown.
                this.LibraryAdapter.Invoke(() =>
                {
                    // A device whose volumes all lack a drive name is remembered in devices but
                    // never queued.
                    if (volumes.Any())
                    {
                        // Without scanner settings nothing is queued or scanned.
                        var settings = this.FileScannerSettings;
                        if (settings == null)
                        {
                            return;
                        }

                        lock (this.devicesToScan)
                        {
                            this.devicesToScan.Add(device);
                        }

                        // Schedules at once only when this device is the sole queued entry;
                        // otherwise OnTaskCompleted schedules it after the devices ahead of it
                        // finish. Example: with A being scanned, adding B gives a count of 2, so B
                        // waits.
                        if (this.devicesToScan.Count <= 1)
                        {
                            this.ScheduleTask(volumes, device, settings);
                        }
                    }
                },
                    DispatcherPriority.Normal);
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }
        }

        /// <summary>
        /// Starts the scans for one device's volumes inside a BeginInvoke callback, recording each
        /// scan root in volumesUri, then queues one CleanupTask after all volumes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ScheduleTask(IList<Uri> volumes, DeviceItem deviceItem, FileScannerSettings settings)
        {
            this.LibraryAdapter.BeginInvoke(
                mediaLibrary =>
                {
                    // With a null device or no volumes nothing is started, not even the cleanup
                    // task.
                    if (deviceItem == null || volumes.IsNullOrEmpty())
                    {
                        return;
                    }

                   
                    foreach (Uri volume in volumes)
                    {
                        string driveName = string.Empty;

                        // A failure to read the drive name is traced and leaves driveName empty,
                        // which skips the volume.
                        try
                        {
                            driveName = LibraryPathHelper.GetDriveNamePart(volume);
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                        }

                        if (!string.IsNullOrEmpty(driveName))
                        {
                            // The second argument is true except for data discs and USB devices; a
                            // volume whose drive comes back null is skipped.
                            var drive = mediaLibrary.ForceDrive(driveName, (deviceItem.DeviceType != DeviceType.DataDisc) && !deviceItem.IsUSBDevice);
                            if (drive == null)
                            {
                                continue;
                            }

                            drive.IsSlowDevice = deviceItem.IsSlowDevice;
                            bool indexedByFolders = false;

                            // mtp devices
                            if (deviceItem.DeviceUri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
                            {
                                // digital cameras with a standard file layout are indexed by whole volume
                                if (!deviceItem.IsDigitalCameraDevice || deviceItem.CameraDeviceItem == null || deviceItem.CameraDeviceItem.HasStandardFile == false)
                                {
                                    // Camcorders, and cameras with a standard file layout, fall
                                    // through to the whole-volume scan below.
                                    if (deviceItem.IsDigitalCamcorderDevice == false)
                                    {
                                        Dictionary<string, string> indexFoldersUri = new Dictionary<string, string>();
                                        // Fills indexFoldersUri with folder lists keyed by
                                        // serialized volume descriptors; when it reports failure,
                                        // the whitelist folders are scanned instead.
                                        var ok = MoveitDeviceItem.GetDeviceIndexFolders(deviceItem.DeviceId, indexFoldersUri);
                                        if (ok)
                                        {
                                            string volStr = VolumeDescriptor.TryFromDriveName(volume.AbsoluteUri).Serialize();
                                            string indexFolder = string.Empty;
                                            // A volume with no entry falls back to the whitelist,
                                            // just as a failed lookup does.
                                            if (indexFoldersUri.TryGetValue(volStr, out indexFolder))
                                            {
                                                // The value is a colon-separated folder list; for
                                                // example "DCIM:Music:" yields DCIM and Music, and
                                                // the empty piece after the last colon is skipped.
                                                string[] indexFolders = indexFolder.Split(new char[] { ':' });
                                                foreach (string item in indexFolders)
                                                {
                                                    if (item.IsNullOrEmpty())
                                                    {
                                                        continue;
                                                    }
                                                    // Resolved against the volume Uri by standard
                                                    // relative-Uri rules, so the volume needs a trailing
                                                    // slash for the folder to land beneath it rather
                                                    // than replace its last segment.
                                                    Uri folderUri = new Uri(volume, item);
                                                    this.volumesUri.Add(folderUri); // 扫描文件夹
                                                    this.StartTask(new FileScannerTask(this.LibraryAdapter, drive, folderUri, GenericFileSystem.Instance, settings));
                                                }
                                            }
                                            else
                                            {
                                                foreach (string item in FileScannerTask.Whitelist)
                                                {
                                                    Uri folderUri = new Uri(volume, item);
                                                    this.volumesUri.Add(folderUri);
                                                    this.StartTask(new FileScannerTask(this.LibraryAdapter, drive, folderUri, GenericFileSystem.Instance, settings));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (string item in FileScannerTask.Whitelist)
                                            {
                                                Uri folderUri = new Uri(volume, item);
                                                this.volumesUri.Add(folderUri);
                                                this.StartTask(new FileScannerTask(this.LibraryAdapter, drive, folderUri, GenericFileSystem.Instance, settings));
                                            }
                                        }
                                        // Set even when no folder task was started, which keeps
                                        // this volume out of the whole-volume scan.
                                        indexedByFolders = true;
                                    }
                                }
                            }

                            if (!indexedByFolders)
                            {
                                // Wi-Fi devices get their own scanner task type over the whole
                                // volume; all others get a plain FileScannerTask.
                                if (deviceItem is WifiDeviceItem)
                                {
                                    this.volumesUri.Add(volume);
                                    this.StartTask(new WifiDeviceFileScannerTask(this.LibraryAdapter, drive, volume, GenericFileSystem.Instance, settings));
                                }
                                else
                                {
                                    this.volumesUri.Add(volume);
                                    this.StartTask(new FileScannerTask(this.LibraryAdapter, drive, volume, GenericFileSystem.Instance, settings));
                                }
                            }

                            // Runs once for each volume that got a drive, after its scan tasks are
                            // started.
                            this.LibraryAdapter.SmmThumbnailUpgrade(SmmComponents.GlobalThumbnailProvider);
                        }
                    }

                  
                    // Queued once per call, after all volumes, and on the local file system rather
                    // than the generic one.
                    this.StartTask(new CleanupTask(this.LibraryAdapter, LocalFileSystem.Instance));
                });
        }

        /// <summary>
        /// Reports whether a device with an equal DeviceUri is queued, including the head device
        /// being scanned; a null Uri returns false.
        /// </summary>
        public bool CheckIfDeviceIsInScan(Uri deviceUri)
        {
            if (deviceUri == null)
            {
                return false;
            }
            lock (this.devicesToScan)
            {
                foreach (var item in this.devicesToScan)
                {
                    if (item != null && item.DeviceUri != null && deviceUri.Equals(item.DeviceUri))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected override void OnTaskCompleted(Task task)
        {
            base.OnTaskCompleted(task);
            var fileScannerTask = task as FileScannerTask;
            // Base handling runs first; the rest reacts only to file scans whose root folder is
            // still recorded, so other task types and roots already struck off leave the queue
            // alone.
            if (fileScannerTask != null && this.volumesUri.Any() && this.volumesUri.Any(volume => volume == fileScannerTask.RootFolder))
            {
                // List.Remove drops only the first matching entry, so a root recorded twice needs
                // two completions.
                this.volumesUri.Remove(fileScannerTask.RootFolder);
                // Advances only when the last recorded scan has finished. Example: with roots V1
                // and V2 recorded, V1 finishing leaves V2, and only V2 finishing moves the queue.
                if (!this.volumesUri.Any() && this.devicesToScan.Any())
                {
                    lock (this.devicesToScan)
                    {
                        // A head device stopped through StopScanningOnDevice is removed by
                        // reference and the mark is cleared; otherwise the head entry is the
                        // device that just finished.
                        if (this.scanningDevice != null)
                        {
                            if (this.devicesToScan.Contains(this.scanningDevice))
                            {
                                this.devicesToScan.Remove(this.scanningDevice);
                            }
                            this.scanningDevice = null;
                        }
                        else
                        {
                            this.devicesToScan.RemoveAt(0);
                        }
                    }
                    if (this.devicesToScan.Count > 0)
                    {
                        var settings = this.FileScannerSettings;
                        // All volumes of the new head are passed; ScheduleTask itself skips those
                        // without a drive name.
                        var volumes = this.devicesToScan[0].Volumes.Select(item => item.Uri).ToArray();
                        if (volumes.Count() > 0 && settings != null)
                        {
                            this.ScheduleTask(volumes, this.devicesToScan[0], settings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// stop device indexing manager scanning device
        /// </summary>
        /// <param name="device">the device to be stopped</param>
        public void StopScanningOnDevice(DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            var deviceVolume = device.Volumes;
            // A scan counts as this device's when its drive name equals one of the device's volume
            // absolute Uris, compared case-insensitively. The query is deferred and runs in the
            // loop below, after the queue update.
            var scannerTasks = ActiveTasks.OfType<ScanningTask>().Where(task => task.Drive != null
                    && deviceVolume.Any(volume => string.Compare(volume.Uri.AbsoluteUri, task.Drive.DriveName, StringComparison.OrdinalIgnoreCase) == 0));

            // Marks the device being scanned, at the head of the queue, so the next queue advance
            // removes it. A device that still waits in the queue is simply dropped from it.
            lock (this.devicesToScan)
            {
                int index = this.devicesToScan.IndexOf(device);
                if (index == 0)
                {
                    scanningDevice = device;
                }
                else if (index > 0)
                {
                    this.devicesToScan.RemoveAt(index);
                }
            }

            // Tasks are only taken out of the scheduler here; this method does not touch
            // volumesUri.
            foreach (var scannerTask in scannerTasks)
            {
                this.LibraryAdapter.TaskScheduler.Remove(scannerTask);
            }
        }
       

        /// <summary>
        /// stop device indexing manager scanning device
        /// </summary>
        /// <param name="device">the device to be remove</param>
        public void StopScanningAndRemoveDevice(DeviceItem device)
        {
            // Removing the device from devices as well keeps StartScanning() from queuing it
            // again.
            StopScanningOnDevice(device);
            Instance.devices.Remove(device);
        }

        /// <summary>
        /// Handles a batch of device file changes inside a library callback, grouped first by drive
        /// and then by event type.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void fileMonitor_ItemsChanged(object source, DeviceFileMonitorEventArgs e)
        {
            this.LibraryAdapter.BeginInvoke(
                mediaLibrary =>
                {
                    // The chunk size and the false thumbnail flag are passed unchanged to each
                    // ThumbnailExtractionTask.
                    int chunkSize = CommonSettings.Instance.DeviceChunkSize;

                    bool extractThumb = false;

                    try
                    {
                        var genericFileSystem = GenericFileSystem.Instance;
                        // An event without a drive name is grouped under the drive part of its
                        // file path. A path that is not a valid Uri throws while the groups are
                        // enumerated, which ends handling of the whole batch through the catch
                        // below.
                        var groups = e.DeviceFileChangedEventArgs.GroupBy(item => string.IsNullOrEmpty(item.DriveName) ?
                            LibraryPathHelper.GetDriveNamePart(new Uri(item.FilePath)) : item.DriveName);

                        foreach (var deviceFileChange in groups)
                        {
                            // Only drives the library already knows are used; changes on any other
                            // drive are dropped, whereas scans call ForceDrive.
                            var drive = mediaLibrary.FindConnectedDrive(deviceFileChange.Key);
                            if (drive == null)
                            {
                                continue;
                            }

                            var changedEventGroup = deviceFileChange.GroupBy(item => item.FileState);
                            foreach (var item in changedEventGroup)
                            {
                                // Event types other than create, modify, rename and remove match
                                // no case and are ignored.
                                switch (item.Key)
                                {
                                    case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMeDevSEventCreate:
                                    case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMeDevSEventModify:
                                        // Creates and modifications share one update task per
                                        // drive, followed by a thumbnail pass over that drive.
                                        this.StartTask(new UpdateFilesTask(
                                            this.LibraryAdapter,
                                            genericFileSystem,
                                            drive,
                                            item.Select(ele => new FileUpdateInfo(drive, new Uri(ele.FilePath))),
                                            this.FileScannerSettings));

                                        this.StartTask(new ThumbnailExtractionTask(this.LibraryAdapter, genericFileSystem, drive, chunkSize, extractThumb));

                                        break;
                                    case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMeDevSEventRename:
                                        // Only renames that carry a new path are kept; each info
                                        // pairs the new path with the old one.
                                        IEnumerable<FileUpdateInfo> renamedFiles = item.Where(eles => !string.IsNullOrEmpty(eles.NewFilePath)).Select(
                                            eles => new FileUpdateInfo(drive, new Uri(eles.NewFilePath), new Uri(eles.FilePath)));

                                        this.StartTask(new RenameEntriesTask(this.LibraryAdapter, genericFileSystem, drive, renamedFiles));
                                        break;
                                    case DeviceConnectorLib.NMDevS_EVENT_TYPE.NMeDevSEventRemove:
                                        this.StartTask(new DeleteEntriesTask(this.LibraryAdapter,
                                            genericFileSystem, drive, item.Select(eles => new FileUpdateInfo(drive, new Uri(eles.FilePath)))));
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        MHStackTrace.Instance.Trace(exception);
                    }
                });
        }

        /// <summary>
        /// Scans chosen folders of a device, skipping folders without a drive name. Each folder is
        /// recorded in volumesUri once its drive is obtained.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void AddIndexFolders(IList<Uri> foldersUri, DeviceItem deviceItem)
        {
            // Unlike StartScanning, nothing is queued in devicesToScan and no CleanupTask follows.
            // The folders only join volumesUri, so their completion can still advance the device
            // queue.
            this.LibraryAdapter.BeginInvoke(
                mediaLibrary =>
                {
                    foreach (Uri folder in foldersUri)
                    {
                        string driveName = string.Empty;
                        try
                        {
                            driveName = LibraryPathHelper.GetDriveNamePart(folder);
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                        }

                        if (!string.IsNullOrEmpty(driveName))
                        {
                            // Same drive flag as ScheduleTask: true unless the device is a data
                            // disc or a USB device.
                            var drive = mediaLibrary.ForceDrive(driveName, (deviceItem.DeviceType != DeviceType.DataDisc) && !deviceItem.IsUSBDevice);
                            if (drive == null)
                            {
                                continue;
                            }

                            this.volumesUri.Add(folder);

                            drive.IsSlowDevice = deviceItem.IsSlowDevice;
                            this.StartTask(new FileScannerTask(
                                this.LibraryAdapter,
                                drive,
                                folder,
                                GenericFileSystem.Instance,
                                this.FileScannerSettings));

                            this.LibraryAdapter.SmmThumbnailUpgrade(SmmComponents.GlobalThumbnailProvider);
                        }
                    }
                });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void RemoveFolders(IList<Uri> foldersUri, DeviceItem deviceItem)
        {
            // Null or empty input returns before any task is touched.
            if (foldersUri.IsNullOrEmpty())
            {
                return;
            }

            // A scan matches when its root folder, with trailing slashes trimmed, equals a given
            // folder case-insensitively; for example, a folder ending in /DCIM matches a root
            // ending in /DCIM/.
            var scannerTasks = ActiveTasks.OfType<ScanningTask>().Where(task =>
                task.Drive != null &&
                foldersUri.Any(folder =>
                    string.Compare(folder.AbsoluteUri, (task as FileScannerTask).RootFolder.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) == 0));

            foreach (var scannerTask in scannerTasks)
            {
                this.LibraryAdapter.TaskScheduler.Remove(scannerTask);
            }

            string driveName = string.Empty;
            try
            {
                // The drive name comes from the first folder only and is used for every folder, so
                // all folders are taken to be on that drive.
                driveName = LibraryPathHelper.GetDriveNamePart(foldersUri.ElementAt(0));
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            if (!string.IsNullOrEmpty(driveName))
            {
                // Library cleanup is skipped when no drive name could be read; the scans above are
                // stopped either way.
                this.LibraryAdapter.BeginInvoke(
                   mediaLibrary =>
                   {
                       foreach (var folder in foldersUri)
                       {
                           var drive = mediaLibrary.ForceDrive(driveName, (deviceItem.DeviceType != DeviceType.DataDisc) && !deviceItem.IsUSBDevice);
                           if (drive == null)
                           {
                               continue;
                           }
                           var folderName = LibraryPathHelper.GetFolderNamePart(driveName, folder);
                           // Every library folder returned for that folder name, searched
                           // recursively, is deleted.
                           var folders = drive.GetFoldersRecursive(folderName).ToArray();

                           if (folders.Any())
                           {
                               foreach (var historyFolder in folders)
                               {
                                   Folder.DeleteFolder(mediaLibrary, historyFolder);
                               }
                           }
                       }
                       mediaLibrary.Save(true);
                   });
            }
        }
    }
}
