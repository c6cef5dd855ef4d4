/*
 * Drives DeviceManager through reported device and file events, and checks its static look-ups,
 * against the devices DeviceHost laid out. Tests that change a device add one of their own with
 * AddStick or AddDevice and remove it at the end. This matters because DeviceManager,
 * DeviceWatcher and the connector's Received log are shared across the collection. Event checks
 * record the count in host.Events before acting and skip that many, so earlier tests' events do
 * not interfere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceConnectorLib;
using Ellemex.DeviceMonitorLib;
using Xunit;

namespace Ellemex.DeviceManagerLibrary.Tests
{
    [Collection("Device host")]
    public class DeviceManagerTests
    {
        private readonly DeviceHost host;

        public DeviceManagerTests(DeviceHost host)
        {
            this.host = host;
        }

        [Fact]
        public void StartUpListsEveryDeviceOfEverySchemaAfterItsBlackLists()
        {
            // Six devices over five schemes; the order is not fixed, so both sides are sorted.
            string[] expected = { "usb://stick/", "usb://cam/", "wpd://phone/", "dcim://cam/", "nokia://odd/", "wifi://tv/" };
            Assert.Equal(expected.OrderBy(uri => uri), this.host.StartUpDevices.Select(device => device.DeviceUri.AbsoluteUri).OrderBy(uri => uri));
            Assert.All(this.host.StartUpDevices, device => Assert.IsType<MoveitDeviceItem>(device));
            Assert.All(this.host.StartUpDevices, device => Assert.True(device.IsConnectedAtStartup));
            // The tv, added under the wifi scheme, is typed WifiDevice.
            Assert.Equal(DeviceType.WifiDevice, this.host.StartUpDevices.Single(device => device.DeviceUri == new Uri("wifi://tv/")).DeviceType);

            // Single means the stick is reported exactly once at start-up.
            var stick = this.host.Events.Single(e => e.Item1.DeviceUri == new Uri("usb://stick/"));
            Assert.Equal(NMDevS_EVENT_TYPE.enDeviceLoggedIn, stick.Item1.DeviceState);
            Assert.True(stick.Item1.IsConnectedAtStartup);
            Assert.Equal("Stick", stick.Item1.DeviceName);
            // Item2 is the Received snapshot taken when the event was raised, so the black list
            // was sent before the stick was reported. The backslash became '/', the space %20, and
            // the spaces around Thumbs were trimmed.
            Assert.Contains("AddBlackList usb:/// DCIM/My%20Pics/;Thumbs/", stick.Item2);
            // The wpd:root entry becomes the ForRoot call.
            Assert.Contains("AddBlackListForRoot wpd:/// Android/", this.host.Events.Single(e => e.Item1.DeviceUri == new Uri("wpd://phone/")).Item2);
        }

        [Fact]
        public void ExcludeDirectoriesReachTheConnectorAsTheyAreParsed()
        {
            // Received holds every connector call of the process; only these three black-list
            // lines are expected, compared in ordinal order.
            var blackLists = FolderDeviceConnector.Received.Where(line => line.StartsWith("AddBlackList", StringComparison.Ordinal)).ToList();
            Assert.Equal(
                new[] { "AddBlackList usb:/// DCIM/My%20Pics/;Thumbs/", "AddBlackList usb:/// Temp/", "AddBlackListForRoot wpd:/// Android/" },
                blackLists.OrderBy(line => line, StringComparer.Ordinal));
        }

        [Fact]
        public void DeviceEventsAddReevaluateAndRemoveDevices()
        {
            // A fresh stick, so changing its volumes leaves the shared stick alone.
            Uri uri = DeviceHost.AddStick();
            int count = this.host.Events.Count;
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, uri);
            DeviceItem device = DeviceManager.Instance.GetConnectedDevice(uri);
            // AddStick's single volume has 400 free.
            Assert.Equal(400, device.FreeSpace);

            // After this rewrite, 300 + 50 = 350 free on two volumes once the device re-reads
            // them.
            DeviceHost.SetVolumes(uri, "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='300' /><Volume Folder='Card' Type='NMDevVolume_HardDisk' Total='500' Free='50' />");
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceMediaInserted, uri);
            // The same DeviceItem object is updated by the media-inserted event; no new look-up is
            // needed.
            Assert.Equal(350, device.FreeSpace);
            Assert.Equal(2, device.VolumeCount);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceNameChanged, uri);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceRemoved, uri);

            Assert.Null(DeviceManager.Instance.GetConnectedDevice(uri));
            // Each of the four reports is passed on as an event, in the order reported.
            Assert.Equal(
                new[] { NMDevS_EVENT_TYPE.enDeviceLoggedIn, NMDevS_EVENT_TYPE.enDeviceMediaInserted, NMDevS_EVENT_TYPE.enDeviceNameChanged, NMDevS_EVENT_TYPE.enDeviceRemoved },
                this.host.Events.Skip(count).Select(e => e.Item1.DeviceState).ToArray());
        }

        [Fact]
        public void CameraIsReportedOnlyOnceItsDcimEntryArrives()
        {
            // Both entries of cam2 are laid out before anything is reported.
            Uri camera = DeviceHost.AddDevice("usb", "cam2", "<Device Name='Cam2' Caps='NMDevS_CAPS_USB NMDevS_CAPS_DIGITAL_CAMERA NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE'><Volume Folder='Card' Type='NMDevVolume_HardDisk' Total='10' Free='5' /></Device>");
            Uri dcim = DeviceHost.AddDevice("dcim", "cam2", "<Device Name='DCIM' Caps='NMDevS_CAPS_DIGITAL_CAMERA NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE'><Volume Folder='DCIM' Type='NMDevVolume_HardDisk' Total='10' Free='5' /></Device>");
            int count = this.host.Events.Count;

            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, camera);
            // The usb camera's log-in alone raises no event.
            Assert.Equal(count, this.host.Events.Count);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, dcim);

            // The dcim log-in raises exactly one event, and it carries the camera's usb URI, not
            // the dcim one.
            var reported = this.host.Events.Skip(count).Single().Item1;
            Assert.Equal(camera, reported.DeviceUri);
            Assert.Equal(NMDevS_EVENT_TYPE.enDeviceLoggedIn, reported.DeviceState);
            // Both entries are removed so later tests see only the start-up devices.
            DeviceManager.Instance.RemoveDevice(DeviceManager.Instance.GetConnectedDevice(camera));
            DeviceManager.Instance.RemoveDevice(DeviceManager.Instance.GetConnectedDevice(dcim));
        }

        [Fact]
        public void MediaRemovedDropsOnlyAUsbDeviceWithoutVolumes()
        {
            Uri stick = DeviceHost.AddStick();
            // Same layout as a stick, but a PMP without NMDevS_CAPS_USB.
            Uri player = DeviceHost.AddStick("NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_PMP");
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, stick);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, player);
            // Volumes are cleared before the media-removed reports, so each device re-reads an
            // empty list.
            DeviceHost.SetVolumes(stick, string.Empty);
            DeviceHost.SetVolumes(player, string.Empty);
            int count = this.host.Events.Count;

            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceMediaRemoved, stick);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceMediaRemoved, player);

            // The USB stick without volumes is dropped; the player stays, with zero volumes.
            Assert.Null(DeviceManager.Instance.GetConnectedDevice(stick));
            Assert.Equal(0, DeviceManager.Instance.GetConnectedDevice(player).VolumeCount);
            // Dropping the stick raises no enDeviceRemoved; every event after the count is a
            // media-removed one.
            Assert.All(this.host.Events.Skip(count), e => Assert.Equal(NMDevS_EVENT_TYPE.enDeviceMediaRemoved, e.Item1.DeviceState));
            // Only the player needs removing, because the stick is already gone.
            DeviceManager.Instance.RemoveDevice(DeviceManager.Instance.GetConnectedDevice(player));
        }

        [Fact]
        public void FileEventsReportChangesAndSetThePathCache()
        {
            Uri file = new Uri("usb://stick/Main/Music/a.mp3");
            Uri folder = new Uri("usb://stick/Main/Music");
            int count = this.host.FileEvents.Count;
            // Starts with an empty path cache, since other tests may have filled it.
            MoveitDeviceItem.ClearPathDictionary();

            DeviceWatcher.Instance.ReportFileChanged(new FileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.enFileChanged, FilePath = file.AbsoluteUri });
            DeviceWatcher.Instance.ReportFileChanged(new FileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.enDirNameTooLong, FilePath = folder.AbsoluteUri });
            // Only the file change reaches FileChanged; the too-long-name report does not.
            Assert.Equal(file.AbsoluteUri, this.host.FileEvents.Skip(count).Single().FilePath);
            Assert.True(MoveitDeviceItem.IsPathExistInDictionary(file.ToString()));
            // Both paths end up cached, the folder's with a trailing slash added.
            Assert.True(MoveitDeviceItem.IsPathExistInDictionary(folder.OriginalString + "/"));

            DeviceWatcher.Instance.ReportFileChanged(new FileChangedEventArgs { FileState = NMDevS_EVENT_TYPE.enFileRemoved, FilePath = file.AbsoluteUri });
            // The file is still on disk, yet after the removal report FileExists answers false.
            Assert.False(DeviceHost.Device("usb://stick/").FileExists(file));
            MoveitDeviceItem.ClearPathDictionary();
            // With the cache cleared, the answer again reflects the folder.
            Assert.True(DeviceHost.Device("usb://stick/").FileExists(file));
        }

        [Fact]
        public void LookUpsFindDevicesRootsAndPaths()
        {
            DeviceItem stick = DeviceHost.Device("usb://stick/");
            // A URI inside the device resolves to the same DeviceItem instance that owns it.
            Assert.Same(stick, DeviceManager.Instance.GetConnectedDevice(new Uri("usb://stick/Main/Music/a.mp3")));
            // Equality and hash code go by DeviceUri, so a new item for the stick's URI counts as
            // the same.
            Assert.Single(new HashSet<DeviceItem> { stick, new MoveitDeviceItem(stick.DeviceUri) });
            // A file URI of a local folder belongs to no device.
            Assert.Null(DeviceManager.Instance.GetConnectedDevice(new Uri(Path.GetTempPath())));
            Assert.Equal(new Uri("usb://stick/"), DeviceManager.GetRootUri(new Uri("usb://stick/Main/Music/")));
            // Only the host tested here is an nc device; another host on the same scheme is not,
            // and null throws.
            Assert.True(DeviceManager.IsNCDevice(new Uri("nc://MyNeroCloudStorage/")));
            Assert.False(DeviceManager.IsNCDevice(new Uri("nc://other/")));
            Assert.Throws<ArgumentNullException>(() => DeviceManager.IsNCDevice(null));
            Assert.True(DeviceManager.IsDeviceConnected(stick));
            Assert.Throws<ArgumentNullException>(() => DeviceManager.IsDeviceConnected(null));
            // True only for an existing file. A folder, a missing file or null gives false, and a
            // plain local file URI also works.
            Assert.True(DeviceManager.FileExists(new Uri("usb://stick/Main/Music/a.mp3")));
            Assert.False(DeviceManager.FileExists(new Uri("usb://stick/Main/Music/")));
            Assert.False(DeviceManager.FileExists(new Uri("usb://stick/Main/none.mp3")));
            Assert.False(DeviceManager.FileExists(null));
            Assert.True(DeviceManager.FileExists(new Uri(typeof(DeviceManager).Assembly.Location)));
        }

        [Fact]
        public void MissingDeviceIsNotConnected()
        {
            Uri uri = DeviceHost.AddStick();
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, uri);
            DeviceItem device = DeviceManager.Instance.GetConnectedDevice(uri);
            // The folder is deleted while the device stays registered and no event is reported.
            Directory.Delete(FolderDeviceConnector.GetLocalPath(uri), true);

            Assert.False(DeviceManager.IsDeviceConnected(device));
            DeviceManager.Instance.RemoveDevice(device);
        }

        [Fact]
        public void EjectRemovesTheDeviceAndSafelyRemovesOnlyUsbDevices()
        {
            Uri stick = DeviceHost.AddStick();
            Uri player = DeviceHost.AddStick("NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_PMP");
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, stick);
            DeviceHost.Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, player);
            int count = this.host.Events.Count;

            DeviceManager.Instance.EjectDevice(DeviceManager.Instance.GetConnectedDevice(stick));
            DeviceManager.Instance.EjectDevice(DeviceManager.Instance.GetConnectedDevice(player));

            Assert.Null(DeviceManager.Instance.GetConnectedDevice(stick));
            Assert.Null(DeviceManager.Instance.GetConnectedDevice(player));
            // Each eject raises enDeviceRemoved.
            Assert.All(this.host.Events.Skip(count), e => Assert.Equal(NMDevS_EVENT_TYPE.enDeviceRemoved, e.Item1.DeviceState));
            // Only the stick, which has NMDevS_CAPS_USB, is expected to reach SafelyRemoveDevice.
            Assert.Contains("SafelyRemoveDevice " + stick.AbsoluteUri, FolderDeviceConnector.Received);
            Assert.DoesNotContain("SafelyRemoveDevice " + player.AbsoluteUri, FolderDeviceConnector.Received);
            Assert.Throws<ArgumentNullException>(() => DeviceManager.Instance.EjectDevice(null));
            Assert.Throws<ArgumentNullException>(() => DeviceManager.Instance.RemoveDevice(null));
        }

        [Fact]
        public void ShutdownClosesWifiAndNcConnectorsOnceAndDisposeStopsTheWatcher()
        {
            DeviceManager.ShutdownConnectors();
            // Called twice, yet each scheme is expected to be closed only once.
            DeviceManager.ShutdownConnectors();
            Assert.Equal(1, FolderDeviceConnector.Received.Count(line => line == "CloseDevices wifi:///"));
            Assert.Equal(1, FolderDeviceConnector.Received.Count(line => line == "CloseDevices nc:///"));

            DeviceManager.Instance.Dispose();
            Assert.False(DeviceWatcher.Instance.IsMonitoring);
            // Dispose stops the watcher; restarting it leaves the watcher monitoring for the tests
            // that follow.
            DeviceWatcher.Instance.StartMonitor();
        }
    }
}
