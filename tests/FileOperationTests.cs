/*
 * Tests a device item's file operations against devices simulated by the shared DeviceHost
 * fixture, whose connector maps device URIs onto local folders through
 * FolderDeviceConnector.GetLocalPath and logs connector calls in FolderDeviceConnector.Received.
 * Each test adds or looks up a device, acts through DeviceItem, then checks the local folders, the
 * recorded progress reports or the logged lines. Failures are expected as MediaTransferException
 * and compared by error code through Code. PcFile writes seeded random content under the host
 * root's pc folder, and ProgressRecorder captures every progress report and can throw a COM error
 * to simulate a user cancelling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using DeviceConnectorLib;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;
using NMDataServicesLib;
using Xunit;

namespace Ellemex.DeviceManagerLibrary.Tests
{
    /// <summary>
    /// The collection name ties this class to the shared DeviceHost fixture injected below; xUnit
    /// does not run classes of one collection in parallel, so device and settings state is not
    /// raced.
    /// </summary>
    [Collection("Device host")]
    public class FileOperationTests
    {
        /// <summary>
        /// Used only for its Root folder, under which PC-side files and a substitute library folder
        /// are written.
        /// </summary>
        private readonly DeviceHost host;

        public FileOperationTests(DeviceHost host)
        {
            this.host = host;
        }

        [Fact]
        public void PathQueriesAskTheDeviceOnceAndKeepTheAnswer()
        {
            DeviceItem device = DeviceHost.Connect(DeviceHost.AddStick());
            Uri music = new Uri(device.DeviceUri, "Main/Music/");
            Uri later = new Uri(device.DeviceUri, "Main/Later/");

            Assert.True(device.FolderExists(music));
            Assert.True(device.FileExists(new Uri(device.DeviceUri, "Main/")));
            Assert.False(device.FolderExists(new Uri(music, "a.mp3")));
            Assert.False(device.FileExists(new Uri(music, "a.mp3")));
            Assert.False(device.FileExists(new Uri(music, "b.mp3")));
            // Later is first reported missing; creating it on disk afterwards is not seen, because
            // the first answer is kept until UpdatePathDictionary records the path as present.
            Assert.False(device.FolderExists(later));
            Directory.CreateDirectory(FolderDeviceConnector.GetLocalPath(later));
            Assert.False(device.FolderExists(later));
            MoveitDeviceItem.UpdatePathDictionary(later.OriginalString, true);
            Assert.True(device.FolderExists(later));
            // A null URI is rejected with ArgumentNullException, not with the
            // MediaTransferException used for other bad input.
            Assert.Throws<ArgumentNullException>(() => device.FolderExists(null));
            Assert.Throws<ArgumentNullException>(() => device.FileExists(null));
        }

        [Fact]
        public void FilesAreCopiedBothWaysWithProgressAndMetadata()
        {
            DeviceItem device = DeviceHost.Connect(DeviceHost.AddStick());
            string song = this.PcFile("song.mp3", 100000);
            GenericMediaItem item = new GenericMediaItem(new Uri(song));
            // The metadata is stored under the item's URI and modification time; the bitrate of
            // 320 set here is expected back as NMDS.MetaData.BitRate=320 in the WriteMetadata line
            // the connector logs.
            GlobalMetadataProvider.SetMetadata(item.Uri, item.FileModificationTime, new ObjectMetadata(
                new PropertyContainer(),
                new PropertyContainer().Set(PredefinedPropertyKey.StreamType, "audio").Set(PredefinedPropertyKey.AverageBitrate, 320)));
            ProgressRecorder progress = new ProgressRecorder();
            Uri target = new Uri(device.DeviceUri, "Main/Music/song.mp3");

            // CopyFile returns the target's absolute URI, and the final progress report carries
            // the full 100000 bytes.
            Assert.Equal(target.AbsoluteUri, device.CopyFile(new Uri(song), target, item, 0, progress));
            Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(FolderDeviceConnector.GetLocalPath(target)));
            Assert.Equal(100000, progress.Done);
            // The logged line starts with an empty Album and carries Title=song, although neither
            // was set in the metadata above.
            Assert.Contains(FolderDeviceConnector.Received, line => line.StartsWith("WriteMetadata " + target.AbsoluteUri + " NMDS.MetaData.Album=;", StringComparison.Ordinal)
                && line.Contains("NMDS.MetaData.BitRate=320;") && line.Contains("NMDS.MetaData.Title=song;"));

            string back = Path.Combine(this.host.Root, "pc", "back.mp3");
            // Copying back from the device passes no media item, so no metadata goes with it; the
            // bytes must still match the original.
            Assert.Equal(new Uri(back).AbsoluteUri, device.CopyFile(target, new Uri(back), null, 0, progress));
            Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(back));
        }

        [Fact]
        public void DeviceWithoutFileSystemCopyGetsAStreamCopy()
        {
            // FSCaps holds only NMDevS_FSC_CanDeleteObject, so the device reports
            // CanSupportFileSysOperation as false and the copy goes through the stream path.
            DeviceItem device = DeviceHost.Connect(DeviceHost.AddDevice("usb", "streamer", "<Device Name='Streamer' Caps='NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_PMP' FSCaps='NMDevS_FSC_CanDeleteObject'>"
                + "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='400' Writable='true' /></Device>"));
            string clip = this.PcFile("clip.mp4", 40000);
            ProgressRecorder progress = new ProgressRecorder();
            Uri target = new Uri(device.DeviceUri, "Main/clip.mp4");

            Assert.False(device.CanSupportFileSysOperation);
            Assert.Equal(target.AbsoluteUri, device.CopyFile(new Uri(clip), target, null, 0, progress));
            Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(FolderDeviceConnector.GetLocalPath(target)));
            // The stream copy reports cumulative bytes after each 16384-byte block: 16384, 32768,
            // then the remaining 7232 bytes bring it to 40000.
            Assert.Equal(new[] { 16384, 32768, 40000 }, progress.Steps);

            string shrinking = this.PcFile("shrinking.mp4", 40000);
            // Step truncates the source to zero bytes after the first progress report, so the
            // source gets shorter in the middle of the copy.
            progress = new ProgressRecorder { Step = () => new FileStream(shrinking, FileMode.Truncate).Dispose() };
            // Run in a task with a 10 second wait so that a copy that never ends fails the test
            // instead of blocking it.
            Assert.True(System.Threading.Tasks.Task.Run(() => device.CopyFile(new Uri(shrinking), new Uri(device.DeviceUri, "Main/shrinking.mp4"), null, 0, progress)).Wait(10000));
            // The last result passed to Progress must be this HRESULT once the source has shrunk.
            Assert.Equal(unchecked((int)0x80040012), progress.Result);
        }

        [Fact]
        public void CancelledCopyLeavesNoPartialTarget()
        {
            DeviceItem device = DeviceHost.Device("usb://stick/");
            string source = Path.Combine(FolderDeviceConnector.GetLocalPath(new Uri("usb://stick/Card/")), "big.mp3");
            File.WriteAllBytes(source, new byte[200000]);
            string target = Path.Combine(this.host.Root, "pc", "cancelled.mp3");

            // CancelAt makes ProgressRecorder throw once 65536 bytes are reported; the copy must
            // surface CopyCanceled and leave no partial file on the PC.
            Assert.Equal(MediaTransferErrorCode.CopyCanceled, Code(() => device.CopyFile(new Uri("usb://stick/Card/big.mp3"), new Uri(target), null, 0, new ProgressRecorder { CancelAt = 65536 })));
            Assert.False(File.Exists(target));

            Uri onDevice = new Uri("usb://stick/Card/cancelled.mp3");
            // The same cancellation in the other direction must also remove the partly written
            // file on the device.
            Assert.Equal(MediaTransferErrorCode.CopyCanceled, Code(() => device.CopyFile(new Uri(source), onDevice, null, 0, new ProgressRecorder { CancelAt = 65536 })));
            Assert.False(File.Exists(FolderDeviceConnector.GetLocalPath(onDevice)));
        }

        [Fact]
        public void FoldersAndFilesAreMadeAndRemoved()
        {
            DeviceItem stick = DeviceHost.Connect(DeviceHost.AddStick());
            DeviceItem player = DeviceHost.Connect(DeviceHost.AddStick("NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_PMP"));
            Uri stickFolder = new Uri(stick.DeviceUri, "Main/New/Sub/");
            Uri playerFolder = new Uri(player.DeviceUri, "Main/A/B/");

            // Both missing levels, New and Sub, are created in one call.
            Assert.True(stick.CreateFolder(stickFolder));
            Assert.True(player.CreateFolder(playerFolder));
            // Creating a folder that already exists returns false instead of throwing.
            Assert.False(player.CreateFolder(playerFolder));
            Assert.True(Directory.Exists(FolderDeviceConnector.GetLocalPath(stickFolder)));
            Assert.True(Directory.Exists(FolderDeviceConnector.GetLocalPath(playerFolder)));

            // Deleting New also removes the Sub folder inside it.
            stick.DeleteFolder(new Uri(stick.DeviceUri, "Main/New/"));
            player.DeleteFile(MediaKind.Music, new Uri(player.DeviceUri, "Main/Music/a.mp3"));
            Assert.False(Directory.Exists(FolderDeviceConnector.GetLocalPath(new Uri(stick.DeviceUri, "Main/New/"))));
            Assert.False(File.Exists(FolderDeviceConnector.GetLocalPath(new Uri(player.DeviceUri, "Main/Music/a.mp3"))));
        }

        [Fact]
        public void MediaIsPlacedUnderItsKindsFolder()
        {
            DeviceItem stick = DeviceHost.Connect(DeviceHost.AddStick());
            Uri volume = stick.Volumes[0].Uri;

            // The path is volume plus Ellemex MediaHome, the kind's folder and name plus
            // extension, with the space escaped as %20; the call also creates the kind's folder on
            // the device.
            Assert.Equal(volume.AbsoluteUri + "Ellemex MediaHome/Music/my%20song.mp3", stick.GetTargetPath("my song", ".mp3", volume, MediaKind.Music));
            Assert.True(Directory.Exists(Path.Combine(FolderDeviceConnector.GetLocalPath(volume), "Ellemex MediaHome", "Music")));
            // With the extra false argument the name comes back with its space unescaped.
            Assert.Equal(volume.AbsoluteUri + "Ellemex MediaHome/Photos/a b.jpg", stick.GetTargetPath("a b", ".jpg", volume, MediaKind.Photo, false));
            // An unknown media kind or an empty name gives null instead of a path.
            Assert.Null(stick.GetTargetPath("doc", ".txt", volume, MediaKind.Unknown));
            Assert.Null(stick.GetTargetPath(string.Empty, ".mp3", volume, MediaKind.Music));
            Assert.Null(DeviceItem.GetFolderByMediaKind(MediaKind.Unknown));
        }

        [Fact]
        public void PlaceholdersAreTranslatedWhereTheDeviceHasATranslator()
        {
            DeviceItem player = DeviceHost.Connect(DeviceHost.AddDevice("usb", "translator", "<Device Name='Translator' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_PMP'>"
                + "<Placeholder Text='%music%' Translation='Music' />"
                + "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='400' /></Device>"));
            Uri volume = player.Volumes[0].Uri;

            // The placeholder %music% is replaced by the device's translation Music, giving volume
            // plus Music/a.mp3 with a score of 7.
            TranslationAndScore translated = player.GetTranslatorPath("%music%/a.mp3", volume);
            Assert.Equal(volume.AbsoluteUri + "Music/a.mp3", translated.Translation);
            Assert.Equal(7, translated.Score);
            // The stick declares no placeholder, so it gives an empty translation and a score of
            // 0.
            TranslationAndScore none = DeviceHost.Device("usb://stick/").GetTranslatorPath("%music%/a.mp3", volume);
            Assert.Equal(string.Empty, none.Translation);
            Assert.Equal(0, none.Score);
        }

        [Fact]
        public void RefreshRereadsVolumesSpaceAndCapabilities()
        {
            Uri uri = DeviceHost.AddStick();
            DeviceItem device = DeviceHost.Connect(uri);
            const string Main = "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='100' />";
            // The stick now describes two volumes, but the DeviceItem has not reread them yet.
            DeviceHost.SetVolumes(uri, Main + "<Volume Folder='Card' Type='NMDevVolume_HardDisk' Total='3000' Free='2500' />");

            // UpdateVolumeSpace refreshes only the volumes already known, so the count stays 1 and
            // free space is Main's 100.
            device.UpdateVolumeSpace();
            Assert.Equal(1, device.VolumeCount);
            Assert.Equal(100, device.FreeSpace);
            // EvaluateVolumeInfo rereads the volume list: free is 100 + 2500 = 2600 and total is
            // 1000 + 3000 = 4000.
            device.EvaluateVolumeInfo();
            Assert.Equal(2, device.VolumeCount);
            Assert.Equal(2600, device.FreeSpace);
            Assert.Equal(4000, device.TotalSpace);
            Assert.Equal("Card", device.CurrentVolumeInfo.Uri.Segments[1].TrimEnd('/'));
            DeviceHost.SetVolumes(uri, Main + "<Volume Folder='Card' Type='NMDevVolume_HardDisk' Total='3000' Free='2000' />");
            // With both volumes known, a space update alone now sums 100 + 2000 = 2100.
            device.UpdateVolumeSpace();
            Assert.Equal(2100, device.FreeSpace);
            // Only Main, now of type Internal_Flash, remains, and it becomes the current volume
            // again.
            DeviceHost.SetVolumes(uri, Main.Replace("HardDisk", "Internal_Flash"));
            device.EvaluateVolumeInfo();
            Assert.Equal("Main", device.CurrentVolumeInfo.Uri.Segments[1].TrimEnd('/'));

            // The device's description file is edited on disk, and UpdateDeviceCapabilities must
            // read the added NMDevS_CAPS_SLOW_DEVICE.
            string file = FolderDeviceConnector.GetLocalPath(uri) + "/" + FolderDeviceConnector.DescriptionFileName;
            XElement description = XElement.Load(file);
            description.SetAttributeValue("Caps", DeviceHost.UsbCaps + " NMDevS_CAPS_SLOW_DEVICE");
            description.Save(file);
            device.UpdateDeviceCapabilities(uri);
            Assert.True(device.IsSlowDevice);
            device.SetWPDCallback(new WpdCallback());
            // The connector logs the call with the device URI and the callback's type name.
            Assert.Contains("SetWPDCallback " + uri.AbsoluteUri + " WpdCallback", FolderDeviceConnector.Received);
        }

        [Fact]
        public void IndexFoldersAreReadAndWrittenInDevicesSettings()
        {
            Dictionary<string, string> folders = new Dictionary<string, string>();
            Assert.True(MoveitDeviceItem.GetDeviceIndexFolders("phone-1", folders));
            Assert.Equal("DCIM:Music", folders["Phone"]);

            // Only Phone comes back on the next read; the Other key passed here is not kept.
            Assert.True(MoveitDeviceItem.SetDeviceIndexFolders("phone-1", new Dictionary<string, string> { { "Phone", "DCIM:Videos" }, { "Other", "X" } }));
            folders.Clear();
            MoveitDeviceItem.GetDeviceIndexFolders("phone-1", folders);
            Assert.Equal(new Dictionary<string, string> { { "Phone", "DCIM:Videos" } }, folders);
            // Restores the stored value so that later tests see DCIM:Music again.
            MoveitDeviceItem.SetDeviceIndexFolders("phone-1", new Dictionary<string, string> { { "Phone", "DCIM:Music" } });

            Assert.False(MoveitDeviceItem.GetDeviceIndexFolders("nobody", folders));
            // An unknown device id or a null dictionary returns false.
            Assert.False(MoveitDeviceItem.GetDeviceIndexFolders("phone-1", null));
            string folder = Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder;
            // Points the library folder at an empty pc folder, so no DevicesSettings.xml exists
            // there at first.
            Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder = Path.Combine(this.host.Root, "pc");
            try
            {
                Directory.CreateDirectory(Path.Combine(this.host.Root, "pc"));
                // Without a settings file both reading and writing return false.
                Assert.False(MoveitDeviceItem.GetDeviceIndexFolders("phone-1", folders));
                Assert.False(MoveitDeviceItem.SetDeviceIndexFolders("phone-1", folders));
                // A settings entry whose IndexFolders element is empty still makes the read return
                // false.
                File.WriteAllText(Path.Combine(this.host.Root, "pc", "DevicesSettings.xml"), "<Settings><Idphone-1><IndexFolders /></Idphone-1></Settings>");
                Assert.False(MoveitDeviceItem.GetDeviceIndexFolders("phone-1", folders));
            }
            finally
            {
                // The static library folder is restored even on failure, since later tests read
                // settings from it.
                Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder = folder;
            }
        }

        [Fact]
        public void ErrorsComeOutAsMediaTransferExceptionsWithTheirCodes()
        {
            // The volume Locked has no Writable attribute, unlike Main.
            Uri uri = DeviceHost.AddDevice("usb", "errors", "<Device Name='Errors' Caps='NMDevS_CAPS_USB NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_HANDHELD' FSCaps='" + DeviceHost.FileSystemCaps + "'>"
                + "<Placeholder Text='%music%' Translation='Music' />"
                + "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='400' Writable='true' />"
                + "<Volume Folder='Locked' Type='NMDevVolume_HardDisk' Total='1000' Free='400' /></Device>", "Locked/Music/a.mp3");
            DeviceItem device = DeviceHost.Connect(uri);

            // A missing folder maps to FileNotFound, a folder on the non-writable volume to
            // AccessDenied, and the volume root Main to IOFailed.
            Assert.Equal(MediaTransferErrorCode.FileNotFound, Code(() => device.DeleteFolder(new Uri(uri, "Main/None/"))));
            Assert.Equal(MediaTransferErrorCode.AccessDenied, Code(() => device.DeleteFolder(new Uri(uri, "Locked/Music/"))));
            Assert.Equal(MediaTransferErrorCode.IOFailed, Code(() => device.DeleteFolder(new Uri(uri, "Main/"))));
            // A null volume maps to ArgumentInvalid, and relative URIs to OperationNotSupport.
            Assert.Equal(MediaTransferErrorCode.ArgumentInvalid, Code(() => device.GetTranslatorPath("%music%", null)));
            Assert.Equal(MediaTransferErrorCode.OperationNotSupport, Code(() => device.FolderExists(new Uri("Music/", UriKind.Relative))));
            Assert.Equal(MediaTransferErrorCode.OperationNotSupport, Code(() => device.CopyFile(new Uri("a.mp3", UriKind.Relative), new Uri(uri, "Main/a.mp3"), null, 0, null)));
        }

        private static MediaTransferErrorCode Code(Action action)
        {
            // Assert.Throws matches only the exact type MediaTransferException, not types derived
            // from it, and returns the exception so its code can be compared.
            return Assert.Throws<MediaTransferException>(action).ErrorCode;
        }

        private string PcFile(string name, int size)
        {
            string path = Path.Combine(this.host.Root, "pc", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] content = new byte[size];
            // Seeding Random with the size gives the same bytes on every run for a given size.
            new Random(size).NextBytes(content);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Records every report and can run a hook or simulate cancellation from inside the copy's
        /// progress callback.
        /// </summary>
        private sealed class ProgressRecorder : INMDSProgressCallback
        {
            public List<int> Steps { get; } = new List<int>();

            public int Done { get; private set; }

            /// <summary>
            /// int.MaxValue means the recorder never cancels unless a test sets a lower byte count.
            /// </summary>
            public int CancelAt { get; set; } = int.MaxValue;

            public Action Step { get; set; }

            public int Result { get; private set; }

            public void Progress(int done, int total, string path, int result)
            {
                this.Steps.Add(done);
                this.Done = done;
                this.Result = result;
                // The hook runs before the cancel check, so it also runs on the report that
                // cancels.
                this.Step?.Invoke();
                if (done >= this.CancelAt)
                {
                    // Throwing from the callback is how a user's cancel reaches the copy; the
                    // tests expect it to come out as CopyCanceled.
                    throw new COMException("Cancelled by the user.", unchecked((int)0x80042232));
                }
            }
        }

        /// <summary>
        /// Needs no members; only its type name is checked in the logged SetWPDCallback line.
        /// </summary>
        private sealed class WpdCallback : IDCProgressCallback
        {
        }
    }
}
