/*
 * xUnit tests that drive a simulated Wi-Fi phone through AirBurnServer.Instance and check how
 * DeviceManager exposes it as a WifiDeviceItem. Each storage is backed by a local folder under the
 * shared host root, so the tests can check transfers and deletions directly on disk. Most tests
 * follow the same order: announce a device and its storages, fetch the item from DeviceManager,
 * act on it, then announce the device's departure so it does not stay connected for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DeviceConnectorLib;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using NMDataServicesLib;
using Olymp.Sdk.Helper;
using Xunit;

namespace Ellemex.DeviceManagerLibrary.Tests
{
    /// <summary>
    /// Every test in the "Device host" collection gets the same DeviceHost, and xUnit runs the
    /// tests in one collection one after another, so its Events list and Root folder carry over
    /// between tests.
    /// </summary>
    [Collection("Device host")]
    public class WifiDeviceTests
    {
        private readonly DeviceHost host;

        public WifiDeviceTests(DeviceHost host)
        {
            this.host = host;
        }

        [Fact]
        public void WifiDeviceComesWithItsStoragesAndGoes()
        {
            AirBurnDevice phone = new AirBurnDevice(new Uri("wifi://comer/"), "comer-1", "Comer", 1102);
            // Events grows across tests, so the count taken here lets the final assertion look
            // only at the events this test caused.
            int count = this.host.Events.Count;

            AirBurnServer.Instance.AnnounceDevice(phone);
            AirBurnServer.Instance.AnnounceStorage(phone, new Storage("Card", this.Folder("comer-card"), 1000) { Free = 600, AudioSize = 100, AudioNumber = 2 });
            AirBurnServer.Instance.AnnounceStorage(phone, new Storage("Phone", this.Folder("comer-phone"), 500) { Free = 100 });
            // A second "Card" storage is announced, but the test expects it to be ignored: only
            // two volumes, and TotalSpace 1500 = 1000 + 500 rather than 10500.
            AirBurnServer.Instance.AnnounceStorage(phone, new Storage("Card", this.Folder("comer-card2"), 9000));
            WifiDeviceItem device = (WifiDeviceItem)DeviceManager.Instance.GetConnectedDevice(phone.DeviceUri);

            Assert.Equal("Comer", device.Name);
            Assert.Equal("comer-1", device.DeviceId);
            Assert.True(device.IsAndroid);
            Assert.Equal(new[] { "wifi://comer/Card/", "wifi://comer/Phone/" }, device.Volumes.Select(volume => volume.Uri.AbsoluteUri));
            Assert.Equal(2, device.Volumes[0].MusicFilesCount);
            Assert.Equal(1500, device.TotalSpace);
            // FreeSpace is 600 + 100 from the two accepted storages; the ignored storage sets no
            // Free value.
            Assert.Equal(700, device.FreeSpace);
            Assert.Same(device.Volumes[0], device.CurrentVolumeInfo);

            AirBurnServer.Instance.AnnounceDeparture(phone);
            // The departure is announced twice, yet the expected events show one enDeviceRemoved,
            // just as the ignored storage produced no third enDeviceMediaInserted.
            AirBurnServer.Instance.AnnounceDeparture(phone);
            Assert.Null(DeviceManager.Instance.GetConnectedDevice(phone.DeviceUri));
            Assert.Equal(
                new[] { NMDevS_EVENT_TYPE.enDeviceLoggedIn, NMDevS_EVENT_TYPE.enDeviceMediaInserted, NMDevS_EVENT_TYPE.enDeviceMediaInserted, NMDevS_EVENT_TYPE.enDeviceRemoved },
                this.host.Events.Skip(count).Select(e => e.Item1.DeviceState).ToArray());
        }

        [Fact]
        public void FilesMoveBetweenPcAndWifiDeviceWithProgress()
        {
            AirBurnDevice phone;
            WifiDeviceItem device = this.Connect("mover", out phone);
            File.WriteAllBytes(Path.Combine(phone.Storages[0].Folder, "Music", "Cardio.mp3"), new byte[200000]);
            string target = Path.Combine(this.host.Root, "pc", "wifi-a.mp3");
            ProgressRecorder progress = new ProgressRecorder();

            // Reading from the device returns the target URI as its result.
            Assert.Equal(new Uri(target).AbsoluteUri, device.CopyFile(new Uri("wifi://mover/Card/Music/Cardio.mp3"), new Uri(target), null, 0, progress));
            Assert.Equal(200000, new FileInfo(target).Length);
            Assert.True(progress.Calls > 0);

            string song = Path.Combine(this.host.Root, "pc", "Up One.mp3");
            File.WriteAllBytes(song, new byte[300000]);
            progress = new ProgressRecorder();
            device.CopyFile(new Uri(song), new Uri("wifi://mover/Card/Up One.mp3"), null, 0, progress);
            // A file sent to the root of the card is expected under "Ellemex MediaHome/Music" in
            // the storage folder, not at the path given in the target URI.
            Assert.True(File.Exists(Path.Combine(phone.Storages[0].Folder, "Ellemex MediaHome", "Music", "Up One.mp3")));
            Assert.True(progress.Calls > 0);
            // FileExists is called with the PC-side URI.
            Assert.True(device.FileExists(new Uri(song)));
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void FailedTransfersThrowAsTheDeviceSays()
        {
            AirBurnDevice phone;
            WifiDeviceItem device = this.Connect("failer", out phone);
            string big = Path.Combine(this.host.Root, "pc", "big.mp3");
            File.WriteAllBytes(big, new byte[500000]);
            string deep = Path.Combine(this.host.Root, "pc", new string('d', 200), "long.mp3");
            Directory.CreateDirectory(Path.GetDirectoryName(deep));
            File.WriteAllBytes(deep, new byte[10]);

            // The 500000-byte file is larger than the 400000 bytes free that Connect gives the
            // card; the failure code is read from the exception's Data["reason"].
            Assert.Equal(50, Assert.Throws<Exception>(() => device.CopyFile(new Uri(big), new Uri("wifi://failer/Card/big.mp3"), null, 0, null)).Data["reason"]);
            // The source path contains a 200-character folder name and is expected to fail with
            // reason 100.
            Assert.Equal(100, Assert.Throws<Exception>(() => device.CopyFile(new Uri(deep), new Uri("wifi://failer/Card/long.mp3"), null, 0, null)).Data["reason"]);
            // Reading a device file that does not exist fails with a message instead of a reason
            // code.
            Assert.Equal("file is not copied", Assert.Throws<Exception>(() => device.CopyFile(new Uri("wifi://failer/Card/none.mp3"), new Uri(big + ".copy"), null, 0, null)).Message);
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void CancelledReadDeletesThePartialFile()
        {
            AirBurnDevice phone;
            WifiDeviceItem device = this.Connect("canceller", out phone);
            File.WriteAllBytes(Path.Combine(phone.Storages[0].Folder, "Music", "long.mp3"), new byte[200000]);
            string target = Path.Combine(this.host.Root, "pc", "partial.mp3");

            // No exception is expected here: the COMException thrown from the first progress call
            // must be handled inside CopyFile.
            device.CopyFile(new Uri("wifi://canceller/Card/Music/long.mp3"), new Uri(target), null, 0, new ProgressRecorder { Cancel = true });

            Assert.False(File.Exists(target));
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void DeleteRemovesTheFileAndAFailedDeleteThrows()
        {
            AirBurnDevice phone;
            WifiDeviceItem device = this.Connect("deleter", out phone);
            string file = Path.Combine(phone.Storages[0].Folder, "Music", "Cardgone.mp3");
            File.WriteAllBytes(file, new byte[10]);

            device.DeleteFile(MediaKind.Audio, new Uri("wifi://deleter/Card/Music/Cardgone.mp3"));
            Assert.False(File.Exists(file));
            // Deleting the same file a second time must throw, and FilesToDelete must be empty
            // again once the failed attempt is over.
            Assert.Equal("deletion failed", Assert.Throws<Exception>(() => device.DeleteFile(MediaKind.Audio, new Uri("wifi://deleter/Card/Music/Cardgone.mp3"))).Message);
            Assert.Empty(phone.FilesToDelete);
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        [Fact]
        public void NestedBlocksBlockAndUnblockTheDeviceOnce()
        {
            AirBurnDevice phone;
            WifiDeviceItem device = this.Connect("blocker", out phone);

            device.BlockFileChanges(true);
            device.BlockFileChanges(true);
            device.BlockFileChanges(false);
            device.BlockFileChanges(false);
            device.Browse();
            device.Finish();
            device.Eject();

            // Two nested blocks and two releases must reach the phone as only one True and one
            // False, followed by the other commands in the order they were called.
            Assert.Equal(new[] { "BlockFileChanges True", "BlockFileChanges False", "Browse", "Finish", "Eject" }, phone.Received);
            AirBurnServer.Instance.AnnounceDeparture(phone);
        }

        /// <summary>
        /// Connects a phone whose host name also gives its device ID (host + "-1") and its name,
        /// with a single "Card" storage of 1000000 bytes, 400000 of them free.
        /// </summary>
        private WifiDeviceItem Connect(string host, out AirBurnDevice phone)
        {
            phone = new AirBurnDevice(new Uri("wifi://" + host + "/"), host + "-1", host, 1102);
            AirBurnServer.Instance.AnnounceDevice(phone);
            Storage card = new Storage("Card", this.Folder(host), 1000000) { Free = 400000 };
            // The Music folder is created before the storage is announced, so tests can write
            // files into it at once.
            Directory.CreateDirectory(Path.Combine(card.Folder, "Music"));
            AirBurnServer.Instance.AnnounceStorage(phone, card);
            Directory.CreateDirectory(Path.Combine(this.host.Root, "pc"));
            // The cast throws InvalidCastException if DeviceManager returns a different device
            // type, and a null result passes through unchanged.
            return (WifiDeviceItem)DeviceManager.Instance.GetConnectedDevice(phone.DeviceUri);
        }

        private string Folder(string name)
        {
            return Path.Combine(this.host.Root, "airburn", name);
        }

        private sealed class ProgressRecorder : INMDSProgressCallback
        {
            public int Calls { get; private set; }

            public bool Cancel { get; set; }

            /// <summary>
            /// Every call is counted; when Cancel is set, each call throws the COMException with
            /// that HRESULT.
            /// </summary>
            public void Progress(int done, int total, string path, int result)
            {
                this.Calls++;
                if (this.Cancel)
                {
                    throw new COMException("Cancelled by the user.", unchecked((int)0x80042232));
                }
            }
        }
    }
}
