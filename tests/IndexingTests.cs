/*
 * Tests the device media library indexing manager through its singleton: queued scans, WPD phones,
 * AirBurn Wi-Fi devices, stopped or removed devices, chosen folders and reported file changes.
 * Several tests call StartScanning inside Library.Invoke on the library's dispatcher, so all
 * requests are queued before any scan runs, and use BeginInvoke to observe or interfere at the
 * next dispatcher turn. Results are read back as the file URIs of the library's connected drive
 * for a volume through Files. WaitUntilScanned polls, flushing the library on each try, until the
 * manager has no active tasks and none of the given devices is still in a scan.
 */
using System;
using System.IO;
using System.Linq;
using DeviceConnectorLib;
using Ellemex.DeviceMonitorLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.MediaLibrary;
using Olymp.Sdk.Helper;
using Xunit;

namespace Ellemex.DeviceManagerLibrary.Tests
{
    [Collection("Device host")]
    public class IndexingTests
    {
        /// <summary>
        /// A process-wide singleton, so its queue and scan state carry over between tests of this
        /// collection.
        /// </summary>
        private static readonly DeviceMediaLibraryIndexingManager Manager = DeviceMediaLibraryIndexingManager.Instance;

        private readonly DeviceHost host;

        public IndexingTests(DeviceHost host)
        {
            this.host = host;
        }

        private static LibraryAdapter Library
        {
            get { return MediaLibraries.DeviceLibrary; }
        }

        [Fact]
        public void QueuedDevicesAreScannedOneAfterTheOther()
        {
            DeviceItem first = DeviceHost.Connect(DeviceHost.AddStick());
            DeviceItem second = DeviceHost.Connect(DeviceHost.AddStick());

            bool[] observed = null;
            Library.Invoke(
                () =>
                {
                    Manager.StartScanning(first);
                    Manager.StartScanning(second);
                    // Runs after both requests are queued: the first volume's drive must already
                    // be in the library and the second's not yet, with both devices still in scan,
                    // showing that the second waits for the first.
                    Library.BeginInvoke(library => observed = new[]
                    {
                        library.FindConnectedDrive(first.Volumes[0].Uri.AbsoluteUri) != null,
                        library.FindConnectedDrive(second.Volumes[0].Uri.AbsoluteUri) != null,
                        Manager.CheckIfDeviceIsInScan(first.DeviceUri),
                        Manager.CheckIfDeviceIsInScan(second.DeviceUri)
                    });
                },
                System.Windows.Threading.DispatcherPriority.Normal);
            WaitUntilScanned(first, second);

            Assert.Equal(new[] { true, false, true, true }, observed);
            Assert.Equal(new[] { new Uri(first.DeviceUri, "Main/Music/a.mp3") }, Files(first.Volumes[0].Uri));
            Assert.Equal(new[] { new Uri(second.DeviceUri, "Main/Music/a.mp3") }, Files(second.Volumes[0].Uri));
            // A null URI is reported as not in scan instead of throwing.
            Assert.False(Manager.CheckIfDeviceIsInScan(null));
        }

        [Fact]
        public void WpdPhoneIsScannedByItsIndexFoldersOrTheWhitelist()
        {
            DeviceItem phone = DeviceHost.Device("wpd://phone/");

            Manager.StartScanning(phone);
            WaitUntilScanned(phone);

            // Only the Phone volume's DCIM and Music files and the SD volume's Videos file are
            // expected to be indexed.
            Assert.Equal(new[] { "wpd://phone/Phone/DCIM/p.jpg", "wpd://phone/Phone/Music/m.mp3" }, Files(new Uri("wpd://phone/Phone/")).Select(file => file.AbsoluteUri));
            Assert.Equal(new[] { "wpd://phone/SD/Videos/v.mp4" }, Files(new Uri("wpd://phone/SD/")).Select(file => file.AbsoluteUri));
        }

        [Fact]
        public void WifiVolumeScanMakesTheDeviceBrowse()
        {
            AirBurnDevice phone = new AirBurnDevice(new Uri("wifi://browser/"), "browser-1", "Browser", 1102);
            // Announcing the device and its storage to the AirBurn server is what makes
            // DeviceManager return a connected DeviceItem for its URI.
            AirBurnServer.Instance.AnnounceDevice(phone);
            AirBurnServer.Instance.AnnounceStorage(phone, new Storage("Card", Path.Combine(this.host.Root, "airburn", "browser"), 1000));
            Directory.CreateDirectory(Path.Combine(phone.Storages[0].Folder, "Music"));
            File.WriteAllText(Path.Combine(phone.Storages[0].Folder, "Music", "x.mp3"), "x");
            DeviceItem device = DeviceManager.Instance.GetConnectedDevice(phone.DeviceUri);

            Manager.StartScanning(device);
            WaitUntilScanned(device);

            // Scanning a Wi-Fi volume must send Browse to the device; departure is announced at
            // the end so the phone does not stay connected for later tests.
            Assert.Contains("Browse", phone.Received);
            Assert.Equal(new[] { new Uri("wifi://browser/Card/Music/x.mp3") }, Files(device.Volumes[0].Uri));
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void RemovedDeviceLetsTheQueueGoOnAndIsNotScannedAgain()
        {
            DeviceItem removed = DeviceHost.Connect(DeviceHost.AddStick());
            DeviceItem next = DeviceHost.Connect(DeviceHost.AddStick());

            Library.Invoke(
                () =>
                {
                    Manager.StartScanning(removed);
                    Manager.StartScanning(next);
                    // Removal is queued behind the two start calls, so the removed device is
                    // dropped from the queue and the next one is still scanned.
                    Library.BeginInvoke(library => Manager.StopScanningAndRemoveDevice(removed));
                },
                System.Windows.Threading.DispatcherPriority.Normal);
            WaitUntilScanned(removed, next);

            Assert.Empty(Files(removed.Volumes[0].Uri));
            Assert.Single(Files(next.Volumes[0].Uri));
            bool[] inScan = null;
            Library.Invoke(
                () =>
                {
                    // Starting without a device rescans those known to the manager; the removed
                    // device must not return to the scan.
                    Manager.StartScanning();
                    inScan = new[] { Manager.CheckIfDeviceIsInScan(removed.DeviceUri), Manager.CheckIfDeviceIsInScan(next.DeviceUri) };
                },
                System.Windows.Threading.DispatcherPriority.Normal);
            Assert.Equal(new[] { false, true }, inScan);
            WaitUntilScanned(next);

            AirBurnDevice phone = new AirBurnDevice(new Uri("wifi://head/"), "head-1", "Head", 1102);
            AirBurnServer.Instance.AnnounceDevice(phone);
            AirBurnServer.Instance.AnnounceStorage(phone, new Storage("Card", Path.Combine(this.host.Root, "airburn", "head"), 1000));
            Directory.CreateDirectory(phone.Storages[0].Folder);
            DeviceItem head = DeviceManager.Instance.GetConnectedDevice(phone.DeviceUri);
            DeviceItem waiting = DeviceHost.Connect(DeviceHost.AddStick());
            Library.Invoke(
                () =>
                {
                    Manager.StartScanning(head);
                    Manager.StartScanning(waiting);
                    // Stopping the waiting stick right after queueing it means it is never
                    // scanned, while the head device browses exactly once.
                    Manager.StopScanningOnDevice(waiting);
                },
                System.Windows.Threading.DispatcherPriority.Normal);
            WaitUntilScanned(head, waiting);
            Assert.Equal(1, phone.Received.Count(line => line == "Browse"));
            Assert.Empty(Files(waiting.Volumes[0].Uri));
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void ChosenFoldersAreIndexedAndDropped()
        {
            DeviceItem stick = DeviceHost.Connect(DeviceHost.AddStick());
            Uri music = new Uri(stick.DeviceUri, "Main/Music");

            Manager.AddIndexFolders(new[] { music }, stick);
            WaitUntilScanned(stick);
            Assert.Single(Files(stick.Volumes[0].Uri));

            // Removing the folder drops its files from the library, and after Flush the saved
            // library file no longer holds their URI.
            Manager.RemoveFolders(new[] { music }, stick);
            Library.Flush();
            Assert.Empty(Files(stick.Volumes[0].Uri));
            string saved = Path.Combine(Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, Library.Library.FileName);
            // music has no trailing slash, so resolving Music/a.mp3 against it replaces the last
            // segment and gives Main/Music/a.mp3.
            Assert.DoesNotContain(new Uri(music, "Music/a.mp3").AbsoluteUri, File.ReadAllLines(saved));
        }

        [Fact]
        public void FileChangeBatchesUpdateTheDeviceLibrary()
        {
            DeviceItem stick = DeviceHost.Connect(DeviceHost.AddStick());
            Uri volume = stick.Volumes[0].Uri;
            Manager.StartScanning(stick);
            WaitUntilScanned(stick);
            string folder = FolderDeviceConnector.GetLocalPath(new Uri(volume, "Music/"));
            File.WriteAllText(Path.Combine(folder, "new.mp3"), "new");
            File.Move(Path.Combine(folder, "a.mp3"), Path.Combine(folder, "b.mp3"));

            // Reports the changes made on disk above: a create for new.mp3 and a rename, which
            // also carries the drive name and the new path, from a.mp3 to b.mp3.
            DeviceFileMonitor.ReportChanges(new[]
            {
                new DeviceFileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.NMeDevSEventCreate, FilePath = new Uri(volume, "Music/new.mp3").AbsoluteUri },
                new DeviceFileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.NMeDevSEventRename, DriveName = volume.AbsoluteUri, FilePath = new Uri(volume, "Music/a.mp3").AbsoluteUri, NewFilePath = new Uri(volume, "Music/b.mp3").AbsoluteUri },
            });
            WaitUntilScanned(stick);
            Assert.Equal(new[] { "Music/b.mp3", "Music/new.mp3" }, Files(volume).Select(file => file.AbsoluteUri.Substring(volume.AbsoluteUri.Length)));

            // A remove report drops new.mp3 from the library, leaving only b.mp3.
            DeviceFileMonitor.ReportChanges(new[] { new DeviceFileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.NMeDevSEventRemove, FilePath = new Uri(volume, "Music/new.mp3").AbsoluteUri } });
            WaitUntilScanned(stick);
            Assert.Equal(new[] { new Uri(volume, "Music/b.mp3") }, Files(volume));
        }

        private static Uri[] Files(Uri volume)
        {
            Drive drive = Library.Library.FindConnectedDrive(volume.AbsoluteUri);
            // A volume whose drive was never added, or was removed, yields an empty array so it
            // compares as empty.
            return drive == null ? new Uri[0] : drive.Files.ToArray();
        }

        private static void WaitUntilScanned(params DeviceItem[] devices)
        {
            DeviceHost.WaitFor(() =>
            {
                // Flushing on each poll applies pending library work before the manager state is
                // checked.
                Library.Flush();
                return !Manager.ActiveTasks.Any() && !devices.Any(device => Manager.CheckIfDeviceIsInScan(device.DeviceUri));
            });
        }
    }
}
