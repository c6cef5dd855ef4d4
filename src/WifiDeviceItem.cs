/*
 * Wraps a wireless device object as a DeviceItem so the rest of the program can browse, copy to
 * and from, and delete media on it. Storages reported by the device become VolumeInfo entries
 * through AddVolume, and Refresh recomputes the name and the space totals from them. Transfers are
 * started on the wrapped device and then polled every 300 ms on the calling thread until the
 * device's transfer tables or a TransferStateChanged event show the outcome, with progress passed
 * to the caller's callback. Uploads share the isStopped and isSucceeded fields with the event
 * handler, and BlockFileChanges keeps a counter so nested calls block and unblock the device only
 * once.
 */
using DeviceConnectorLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;
using NMDataServicesLib;
using Olymp.Sdk.Helper;
using Olymp.Sdk.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ellemex.DeviceManagerLibrary
{
    public class WifiDeviceItem : DeviceItem
    {
        /// <summary>
        /// Wrapped device; the operations of this item delegate to it.
        /// </summary>
        private AirBurnDevice airBurnDevice;
        /// <summary>
        /// One entry per distinct storage name accepted by AddVolume; TotalSpace and FreeSpace are
        /// sums over this list.
        /// </summary>
        private List<VolumeInfo> volumes = new List<VolumeInfo>();
        /// <summary>
        /// Set by airBurnDevice_TransferStateChanged or by a cancel in CopyFileFromPC, and read by
        /// that method's polling loop.
        /// </summary>
        private bool isStopped;
        private bool isSucceeded = true;
        /// <summary>
        /// Nesting depth for BlockFileChanges, changed only through Interlocked.
        /// </summary>
        private int lockCount;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public WifiDeviceItem(AirBurnDevice airBurnDevice)
            : base(airBurnDevice.DeviceUri)
        {
            this.airBurnDevice = airBurnDevice;
            DeviceId = airBurnDevice.UniqueId;
            DeviceUri = airBurnDevice.DeviceUri;
            DeviceType = DeviceType.WifiDevice;
            // Every instance subscribes, and the handler filters scan events by this device's URI.
            WifiDeviceFileScannerTask.TaskStarted += WifiDeviceFileScannerTask_TaskStarted;
            // With no volumes yet, Sum over the empty list gives TotalSpace and FreeSpace of zero;
            // only Name comes from the device.
            Refresh();
        }
        private void WifiDeviceFileScannerTask_TaskStarted(object sender, WifiDeviceFileScannerEventArgs e)
        {
            // Case-insensitive prefix match: a scan whose root folder lies under this device's URI
            // makes the device browse again, while scans of other devices are ignored.
            if (e.RootFolder.AbsoluteUri.StartsWith(DeviceUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                airBurnDevice.Browse();
            }
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings")]
        public bool AddVolume(Storage storage)
        {
            // A null storage or a name already present returns false, so reporting the same
            // storage twice keeps a single volume.
            if (storage == null || volumes.Any(v => v.VolumeName == storage.Name))
            {
                return false;
            }
            // The trailing "/" makes the volume URI a folder, so relative URIs resolved against it
            // stay inside the volume. The file counts are cast to int.
            var volume = new VolumeInfo
            {
                Uri = new Uri(DeviceUri, storage.Name + "/"),
                VolumeDisplayName = storage.Name,
                VolumeName = storage.Name,
                VolumeDescription = storage.Name,
                IsWritable = false,
                IsDeviceFixedMemory = true,
                VolumeInfoType = NMDevVolumeType.EMT_VOLUME_TYPE_UNKNOWN,
                TotalSpace = storage.Capacity,
                FreeSpace = storage.Free,
                VideoFilesSize = storage.VideoSize,
                VideoFilesCount = (int)storage.VideoNumber,
                ImageFilesSize = storage.PhotoSize,
                ImageFilesCount = (int)storage.PhotoNumber,
                MusicFilesSize = storage.AudioSize,
                MusicFilesCount = (int)storage.AudioNumber
            };
            volumes.Add(volume);
            if (volumes.Count > 0)
            {
                // The current volume stays the first storage added; later volumes don't replace
                // it.
                InternalCurrentVolumeInfo = volumes[0];
            }
            // Recomputes the totals so they include the new volume.
            Refresh();
            return true;
        }
        public void StopScan()
        {

        }

        public void Finish()
        {
            airBurnDevice.Finish();
        }
        private void Refresh()
        {
            Name = airBurnDevice.Name;
            // For example volumes of 32 GB and 64 GB give a TotalSpace of 96 GB.
            TotalSpace = volumes.Sum(volume => volume.TotalSpace);
            FreeSpace = volumes.Sum(volume => volume.FreeSpace);
        }
        public bool IsVideoShuffle
        {
            get
            {
                // IsVideoShuffle, IsApple and IsAndroid compare ApplicationId with three different
                // values, so at most one of them is true.
                return this.airBurnDevice.ApplicationId == 1101;
            }
        }

        public bool IsApple
        {
            get
            {
                return this.airBurnDevice.ApplicationId == 1103;
            }
        }

        public bool IsPhotoForbidden
        {
            get
            {
                return this.airBurnDevice.IsPhotoForbidden;
            }
        }

        public bool IsAndroid
        {
            get
            {
                return this.airBurnDevice.ApplicationId == 1102;
            }
        }

        public AirBurnDevice AirBurnDevice
        {
            get
            {
                return this.airBurnDevice;
            }
        }
        public override bool CanWrite
        {
            get { return true; }
        }
        public override void UpdateDeviceCapabilities(Uri deviceUri)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Answers true for any URI without asking the device.
        /// </summary>
        public override bool FolderExists(Uri folderUri)
        {
            return true;
        }
        public override bool FileExists(Uri filePath)
        {
            if (filePath == null)
            {
                return false;
            }
            var fileName = Path.GetFileNameWithoutExtension(filePath.LocalPath);
            var fileExt = Path.GetExtension(filePath.LocalPath);
            // The kind defaults to Image when the path is neither video nor audio by the IsVideo
            // and IsAudio helpers; it selects where GetTargetPath places the file.
            MediaKind mediaKind = MediaKind.Image;
            if (filePath.LocalPath.IsVideo())
            {
                mediaKind = MediaKind.Video;
            }
            else if (filePath.LocalPath.IsAudio())
            {
                mediaKind = MediaKind.Audio;
            }

            // The device is asked about the path GetTargetPath builds from name, extension,
            // current volume URI and kind, not about the given URI itself.
            var targetPath = GetTargetPath(fileName, fileExt, CurrentVolumeInfo.Uri, mediaKind);
            return airBurnDevice.FileExists(targetPath);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public override string CopyFile(Uri sourceUri, Uri targetUri, IUIMediaItem mediaItem, int options, INMDSProgressCallback callback)
        {
            // A null item is replaced by one built from the source URI, so MediaKind, MimeType and
            // FileModificationTime can be read below.
            if (mediaItem == null)
            {
                mediaItem = new GenericMediaItem(sourceUri);
            }

            // Any kind other than Video or Image, audio included, maps to "Audio".
            var mediaType = "Audio";
            if (mediaItem.MediaKind == MediaKind.Video)
            {
                mediaType = "Video";
            }
            else if (mediaItem.MediaKind == MediaKind.Image)
            {
                mediaType = "Photo";
            }
            
            // The direction follows which URI is local: a file target means download, otherwise a
            // file source means upload. If neither is a file, nothing is transferred and the
            // target URI is still returned.
            if (targetUri.IsFile)
            {
                // A '#' in a device path ends up in Fragment rather than LocalPath, so it is put
                // back: for ".../a#1.jpg" LocalPath is "/a", Fragment is "#1.jpg", and srcPath
                // becomes "/a#1.jpg".
                var srcPath = sourceUri.LocalPath + Uri.UnescapeDataString(sourceUri.Fragment);
                if (this.IsApple)
                {
                    // The file is fetched by the hash recorded for the item, taken from the
                    // library entity or from a GenericMediaItem.
                    string fileHashForIOS = null;
                    var item = mediaItem as LibraryItemViewModel;
                    if (item != null)
                    {
                        fileHashForIOS = item.FileEntity.HashValueAtImport;
                    }
                    else
                    {
                        var genericItem = mediaItem as GenericMediaItem;
                        if (genericItem != null)
                        {
                            fileHashForIOS = genericItem.HashValue;
                        }
                    }
                    if (!string.IsNullOrEmpty(fileHashForIOS))
                    {
                        // Keeps directory and extension but swaps the name, turning the
                        // backslashes of GetDirectoryName into "/": "/Store/DCIM/IMG_1.JPG" with
                        // hash "abc" becomes "/Store/DCIM/abc.JPG". Without a hash the path is
                        // used unchanged.
                        srcPath = Path.GetDirectoryName(srcPath).Replace("\\", "/") + "/" + fileHashForIOS + Path.GetExtension(srcPath);
                    }
                }
                CopyFileToPC(mediaType, srcPath, targetUri.LocalPath, callback);
            }
            else if (sourceUri.IsFile)
            {
                // Uploads pass the MIME type, not mediaType; CopyFileFromPC matches the outbound
                // transfer's ContentType against it.
                CopyFileFromPC(mediaItem.MimeType, sourceUri.LocalPath, mediaItem.FileModificationTime, callback);
            }
            return targetUri.AbsoluteUri;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        private void CopyFileToPC(string type, string sourcePath, string targetPath, INMDSProgressCallback callback)
        {
            // The storage-relative path is both the request key and the key watched in
            // FileTransfers.
            var fileUrl = GetStorageRelativePath(sourcePath);
            if (airBurnDevice.Disconnected)
            {
                throw new Exception("canceled");
            }
            // ReadFiles takes a map of device path to local target path.
            airBurnDevice.ReadFiles(type, new Dictionary<string, string> { { fileUrl, targetPath } });

            // Each 300 ms pass throws if the device disconnects and keeps waiting while the file
            // is still in FileTransfers; after that it follows the inbound data transfer for the
            // target path.
            while (true)
            {
                Thread.Sleep(300);
                if (airBurnDevice.Disconnected)
                {
                    throw new Exception("canceled");
                }
                if (!airBurnDevice.FileTransfers.ContainsKey(fileUrl))
                {
                    var dts = airBurnDevice.DataTransfersIn.FirstOrDefault(pair => pair.Value.ContentType == "file" && pair.Value.Path == targetPath);
                    // No inbound transfer left means the copy ended: success if the local file
                    // exists, otherwise an exception.
                    if (dts.Value == null)
                    {
                        if (File.Exists(targetPath))
                        {
                            break;
                        }
                        throw new Exception("file is not copied");
                    }
                    if (callback != null)
                    {
                        try
                        {
                            var fullsize = dts.Value.Size;
                            var sizeValue = dts.Value.Position;
                            // Both values are scaled by the same factor to fit int while keeping
                            // the ratio: a Size of 5,000,000,000 and Position of 2,500,000,000
                            // become 500,000,000 and 250,000,000.
                            while (fullsize > int.MaxValue)
                            {
                                fullsize = fullsize / 10;
                                sizeValue = sizeValue / 10;
                            }
                            // The casts throw OverflowException instead of wrapping; only
                            // COMException is caught here, so that exception leaves the method.
                            checked
                            {
                                callback.Progress((int)sizeValue, (int)fullsize, targetPath, 0);
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            // For this error code from Progress the device transfer is cancelled,
                            // the partial local file is deleted and the method returns normally;
                            // any other COMException is ignored and polling goes on.
                            if (e.ErrorCode == -2147212750)
                            {
                                airBurnDevice.CancelTransfer(dts.Key, dts.Value.Path);
                                try
                                {
                                    File.Delete(targetPath);
                                }
                                catch (Exception ex)
                                {
                                    // A failed delete is only traced, so the cancel still ends the
                                    // loop.
                                    Ellemex.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        private void CopyFileFromPC(string type, string sourcePath, DateTime modificationDate, INMDSProgressCallback callback)
        {
            // Limits are checked before any transfer state is touched; the exception carries
            // Data["reason"] = 100.
            if (sourcePath.Length > 220 || Path.GetFileName(sourcePath).Length > 180)
            {
                var ex = new Exception("path is too long");
                ex.Data.Add("reason", 100);
                throw ex;
            }
            // isStopped and isSucceeded are shared instance fields, so only one upload per item can
            // be tracked at a time. They are reset before the write starts.
            isStopped = false;
            isSucceeded = true;
            // Clears any reason left from an earlier upload of the same path, so only a failure of
            // this upload is reported.
            airBurnDevice.DataTransferFailureReason[sourcePath] = string.Empty;
            // The handler is attached before WriteFile is called, so a transfer that ends at once
            // is still seen. Every exit from the loop below detaches it again.
            airBurnDevice.TransferStateChanged += airBurnDevice_TransferStateChanged;
            airBurnDevice.WriteFile(type, sourcePath, modificationDate);

            // Each 300 ms pass first checks the outcome set by the event handler, then whether the
            // outbound transfer still exists, and only then reports progress.
            while (true)
            {
                Thread.Sleep(300);
                if (isStopped)
                {
                    if (!isSucceeded)
                    {
                        airBurnDevice.TransferStateChanged -= airBurnDevice_TransferStateChanged;
                        Exception exception;
                        // A "Not enough space" reason from the device yields an exception with
                        // Data["reason"] = 50; any other failure yields a generic one.
                        if (airBurnDevice.DataTransferFailureReason[sourcePath] == "Not enough space")
                        {
                            exception = new Exception("Not enough space");
                            exception.Data.Add("reason", 50);
                        }
                        else
                        {
                            exception = new Exception("copy file failed");
                        }
                        throw exception;
                    }
                    airBurnDevice.TransferStateChanged -= airBurnDevice_TransferStateChanged;
                    return;
                }
                var dto = airBurnDevice.DataTransfersOut.FirstOrDefault(pair => pair.Value.ContentType == type && pair.Value.Path == sourcePath);
                // If the outbound transfer entry is gone before the event arrives, the upload is
                // treated as finished without error.
                if (dto.Value == null)
                {
                    airBurnDevice.TransferStateChanged -= airBurnDevice_TransferStateChanged;
                    return;
                }
                if (callback != null)
                {
                    try
                    {
                        var sizeValue = dto.Value.Position;
                        var fullsize = dto.Value.Size;
                        while (fullsize > int.MaxValue)
                        {
                            fullsize = fullsize / 10;
                            sizeValue = sizeValue / 10;
                        }
                        checked
                        {
                            callback.Progress((int)sizeValue, (int)fullsize, sourcePath, 0);
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // After cancelling, the flags make the next pass throw, as "copy file
                        // failed" unless the device recorded "Not enough space" for this path.
                        if (e.ErrorCode == -2147212750)
                        {
                            airBurnDevice.CancelTransfer(dto.Key, null);
                            isStopped = true;
                            isSucceeded = false;
                        }
                    }
                }
            }
        }

        public void BlockFileChanges(bool special)
        {
            // true increments and blocks only on the 0 to 1 step; false decrements and unblocks
            // only on the 1 to 0 step. Calls true, true, false, false block once at the first and
            // unblock once at the last.
            if (special && Interlocked.Increment(ref lockCount) == 1)
            {
                airBurnDevice.BlockFileChanges(true);
            }
            else if (!special && Interlocked.Decrement(ref lockCount) == 0)
            {
                airBurnDevice.BlockFileChanges(false);
            }
        }

        /// <summary>
        /// Makes a device path relative by removing the leading "/" plus the name of the first
        /// storage. A path that does not start with it is returned unchanged.
        /// </summary>
        private string GetStorageRelativePath(string devicePath)
        {
            string storageName = airBurnDevice.Storages.First().Name;
            // Requires at least one storage, since First throws on an empty list.
            // "/Phone/DCIM/a.jpg" with storage "Phone" gives "/DCIM/a.jpg".
            return devicePath.StartsWith("/" + storageName, StringComparison.Ordinal) ? devicePath.Substring(storageName.Length + 1) : devicePath;
        }

        public void Browse()
        {
            airBurnDevice.Browse();
        }

        /// <summary>
        /// Runs on whichever thread raises the event; only the Transferred state ends the upload
        /// and copies its success flag.
        /// </summary>
        void airBurnDevice_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            if (e.State == TransferState.Transferred)
            {
                isStopped = true;
                isSucceeded = e.Succeeded;
            }

        }
        public override void SetWPDCallback(IDCProgressCallback callback)
        {

        }
        public override bool CreateFolder(Uri folderUri)
        {
            throw new NotImplementedException();
        }
        public override void DeleteFolder(Uri folderUri)
        {
            throw new NotImplementedException();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        public override void DeleteFile(MediaKind mediaKind, Uri sourceUri)
        {
            // A null URI returns without contacting the device.
            if (sourceUri == null)
            {
                return;
            }
            var mediaType = "Audio";
            if (mediaKind == MediaKind.Video)
            {
                mediaType = "Video";
            }
            else if (mediaKind == MediaKind.Image)
            {
                mediaType = "Photo";
            }
            // The storage-relative path is the key the device uses in FilesToDelete.
            var fileUrl = GetStorageRelativePath(sourceUri.LocalPath);
            airBurnDevice.DeleteFile(mediaType, new List<string> { fileUrl });

            // Polls every 300 ms: a missing entry means done, false removes the entry and throws,
            // and true keeps waiting. The initial true is always overwritten by TryGetValue.
            while (true)
            {
                var deleted = true;
                if (!airBurnDevice.FilesToDelete.TryGetValue(fileUrl, out deleted))
                {
                    break;
                }
                if (!deleted)
                {
                    airBurnDevice.FilesToDelete.Remove(fileUrl);
                    throw new Exception("deletion failed");
                }
                Thread.Sleep(300);
            }
        }

        public override void Eject()
        {
            airBurnDevice.Eject();
        }

        public override TranslationAndScore GetTranslatorPath(string placeholder, Uri volumeUri)
        {
            throw new NotImplementedException();
        }
        public override void EvaluateVolumeInfo()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Space figures change only when AddVolume calls Refresh.
        /// </summary>
        public override void UpdateVolumeSpace()
        {
        }

        public override int VolumeCount
        {
            get { return volumes.Count; }
        }

        public override ReadOnlyCollection<VolumeInfo> Volumes
        {
            get
            {
                // AsReadOnly wraps the live list, so volumes added later appear in an already
                // returned collection.
                return volumes.AsReadOnly();
            }
        }
    }
}
