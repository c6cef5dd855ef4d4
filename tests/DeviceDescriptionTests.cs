/*
 * Checks how DeviceItem and MoveitDeviceItem turn the connector's folder descriptions into names,
 * ids, types, volumes and flags, along with the value rules of VolumeInfo and
 * MediaTransferException. Most tests read devices that DeviceHost laid out and connected at
 * start-up. The rest lay out their own device folders and build a MoveitDeviceItem straight from
 * the URI, without reporting it to DeviceManager. Only the settings test changes shared state, and
 * it restores the setting before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DeviceConnectorLib;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Olymp.Sdk.Properties;
using Xunit;

namespace Ellemex.DeviceManagerLibrary.Tests
{
    /// <summary>
    /// Joining this collection gives the class the single DeviceHost instance, so start-up runs
    /// once and the tests run one after another.
    /// </summary>
    [Collection("Device host")]
    public class DeviceDescriptionTests
    {
        private readonly DeviceHost host;

        public DeviceDescriptionTests(DeviceHost host)
        {
            this.host = host;
        }

        [Fact]
        public void UsbStickIsDescribedFromItsConnector()
        {
            // Device throws unless exactly one connected device has this URI.
            DeviceItem stick = DeviceHost.Device("usb://stick/");

            Assert.Equal("Stick", stick.Name);
            // The stick's DeviceId is its UniqueId, not its HeuristicId; the phone test below
            // expects the opposite.
            Assert.Equal("stick-1", stick.DeviceId);
            Assert.Equal("VID_0781", stick.TypeId);
            Assert.Equal("usbms", stick.MethodId);
            // The URL comes from the description's metadata entry, not from an attribute of the
            // device element.
            Assert.Equal(new Uri("http://stick.example/"), stick.DeviceUrl);
            Assert.Equal(DeviceType.MassStorage, stick.DeviceType);
            // The description lists Card before Main, yet Main, the internal flash volume, is
            // expected first.
            Assert.Equal(new[] { "usb://stick/Main/", "usb://stick/Card/" }, stick.Volumes.Select(volume => volume.Uri.AbsoluteUri));
            // Sums over both volumes: 8000000000 + 32000000000 total and 2000000000 + 10000000000
            // free.
            Assert.Equal(40000000000, stick.TotalSpace);
            Assert.Equal(12000000000, stick.FreeSpace);
            Assert.Equal("SD card", stick.Volumes[1].VolumeDisplayName);
            // FilePath is the volume's local folder under the host's root, with a trailing slash
            // so it reads as a directory URI.
            Assert.Equal(new Uri(Path.Combine(this.host.Root, "usb/Stick/Main") + "/"), stick.Volumes[0].FilePath);
            Assert.Same(stick.Volumes[0], stick.CurrentVolumeInfo);
            // MaxFlashFreeSpaceVolumeInfo is expected to be the hard-disk volume and
            // MaxMemoryFreeSpaceVolumeInfo the internal flash one.
            Assert.Same(stick.Volumes[1], stick.MaxFlashFreeSpaceVolumeInfo);
            Assert.Same(stick.Volumes[0], stick.MaxMemoryFreeSpaceVolumeInfo);
            // These flags follow from the stick's Caps and FSCaps and from its two volumes being
            // of different types.
            Assert.True(stick.IsUSBDevice && stick.CanWrite && stick.HasFixedMemory && stick.HasMultipleKindVolumes && stick.IsFileMonitorEnabled);
            Assert.True(stick.CanSupportFileSysOperation && stick.CanSupportCreateStreamOnDevice && stick.HasMultipleVolumes && stick.HasDeviceUniqueIdentifier);
            Assert.False(stick.IsSlowDevice || stick.IsDigitalCameraDevice || stick.IsCloudDevice || stick.IsUPnPDevice || stick.HasStandardFile || stick.IsAndroidDevice);
            Assert.True(stick.CanConfigureDevice && stick.IsUSBOrKnownASDevice && stick.HasOtherFolderExceptDCIM());
            Assert.Null(stick.CameraDeviceUri);
        }

        [Fact]
        public void WpdPhoneGetsItsScanListsFromTheSettingsOrTheWhitelist()
        {
            DeviceItem phone = DeviceHost.Device("wpd://phone/");

            // The phone's DeviceId is its HeuristicId, which is also the element name Idphone-1 in
            // the DevicesSettings.xml that DeviceHost writes.
            Assert.Equal("phone-1", phone.DeviceId);
            Assert.Equal(DeviceType.Pda, phone.DeviceType);
            Assert.True(phone.IsAndroidDevice);
            // Volume 0 is the internal flash volume Phone. The settings entry describes it, so its
            // list is the Folders value DCIM:Music.
            Assert.Contains("SetScanList wpd://phone/ 0 DCIM:Music:", FolderDeviceConnector.Received);
            // Volume 1, the SD volume, has no settings entry and gets the longer list, the
            // whitelist named in the test.
            Assert.Contains("SetScanList wpd://phone/ 1 DCIM:Music:Pictures:Videos:", FolderDeviceConnector.Received);
        }

        [Fact]
        public void CameraFindsItsDcimDeviceAndStandardFiles()
        {
            DeviceItem camera = DeviceHost.Device("usb://cam/");
            // The two descriptions share HeuristicId cam-1; the usb entry's CameraDeviceUri is
            // expected to name the dcim entry.
            DeviceItem dcim = DeviceHost.Device("dcim://cam/");

            Assert.Equal(DeviceType.DigitalCamera, camera.DeviceType);
            Assert.Equal(new Uri("dcim://cam/"), camera.CameraDeviceUri);
            Assert.Same(dcim, camera.CameraDeviceItem);
            Assert.Equal("Camera", dcim.Name);
            Assert.Equal(dcim.DeviceUri, dcim.CameraDeviceUri);
            Assert.True(dcim.HasStandardFile);
            // The usb camera's card holds only a DCIM folder, so it has no other folder and no
            // standard file, while the dcim entry is expected to answer true to both.
            Assert.False(camera.HasStandardFile);
            Assert.False(camera.HasOtherFolderExceptDCIM());
            Assert.True(dcim.HasOtherFolderExceptDCIM());
        }

        [Fact]
        public void DeviceWithoutAKnownTypeBitGetsNoTypeAndNoVolumes()
        {
            // This entry has the nokia scheme and only a music cap, none of the type bits checked
            // in the other tests.
            DeviceItem odd = DeviceHost.Device("nokia://odd/");

            Assert.Equal(DeviceType.Unknown, odd.DeviceType);
            // The description has one volume, yet a device without a type is expected to report
            // none.
            Assert.Equal(0, odd.VolumeCount);
            Assert.True(odd.IsAndroidDevice);
        }

        [Fact]
        public void AppleDevicesAreKnownByTypeIdOrNameWhileTheSettingAllows()
        {
            // The TypeId here is in lower case and is still expected to match.
            Uri byTypeId = DeviceHost.AddDevice("usb", "apple1", "<Device Name='Player' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_IPOD' TypeId='vid_05AC&amp;PID_1261'><Volume Folder='Main' Total='10' Free='5' /></Device>");
            // This device has no TypeId, so only its name can make it match.
            Uri byName = DeviceHost.AddDevice("usb", "apple2", "<Device Name='Bob&apos;s iPhone' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_HANDHELD'><Volume Folder='Main' Total='10' Free='5' /></Device>");
            // Same name as the second device, but with the stick's TypeId, which is expected to
            // outweigh the name and give MassStorage.
            Uri other = DeviceHost.AddDevice("usb", "apple3", "<Device Name='Bob&apos;s iPhone' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_HANDHELD' TypeId='VID_0781'><Volume Folder='Main' Total='10' Free='5' /></Device>");

            Assert.Equal(DeviceType.AppleDevice, new MoveitDeviceItem(byTypeId).DeviceType);
            Assert.Equal(DeviceType.AppleDevice, new MoveitDeviceItem(byName).DeviceType);
            Assert.Equal(DeviceType.MassStorage, new MoveitDeviceItem(other).DeviceType);
            // CommonSettings.Instance is shared by all tests; the finally block restores 0 even
            // when the assertion fails.
            CommonSettings.Instance.SupportShowAppleDevice = 1;
            try
            {
                Assert.Equal(DeviceType.Unknown, new MoveitDeviceItem(byTypeId).DeviceType);
            }
            finally
            {
                CommonSettings.Instance.SupportShowAppleDevice = 0;
            }
        }

        [Fact]
        public void VolumesAreOrderedFixedFirstBySizeAndTheMaximaPicked()
        {
            // Five volumes in mixed order: two internal flash and three hard disk, one of them
            // with a total of 0.
            Uri uri = DeviceHost.AddDevice("usb", "order", "<Device Name='Order' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_HANDHELD'>"
                + "<Volume Folder='Flash8' Type='NMDevVolume_Internal_Flash' Total='8000' Free='100' />"
                + "<Volume Folder='Card32' Type='NMDevVolume_HardDisk' Total='32000' Free='50' />"
                + "<Volume Folder='Flash16' Type='NMDevVolume_Internal_Flash' Total='16000' Free='100' />"
                + "<Volume Folder='Empty' Type='NMDevVolume_HardDisk' Total='0' Free='0' />"
                + "<Volume Folder='Big' Type='NMDevVolume_HardDisk' Total='6000000000' Free='3000000000' /></Device>");
            // A still-image device with a zero-total volume, to compare with the Empty volume
            // above.
            Uri scanner = DeviceHost.AddDevice("wia", "scanner", "<Device Name='Scanner' Caps='NMDevS_CAPS_USB NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE'><Volume Folder='Scans' Total='0' Free='0' /></Device>");

            MoveitDeviceItem device = new MoveitDeviceItem(uri);

            // Flash volumes come first, and each group is sorted by total size descending (16000
            // before 8000, 6000000000 before 32000); Empty, with total 0, is left out.
            Assert.Equal(new[] { "Flash16", "Flash8", "Big", "Card32" }, device.Volumes.Select(volume => volume.Uri.Segments[1].TrimEnd('/')));
            // Both flash volumes have 100 free; Flash8 is expected even though Flash16 sorts
            // first.
            Assert.Equal("Flash8", device.MaxMemoryFreeSpaceVolumeInfo.Uri.Segments[1].TrimEnd('/'));
            // Big has 3000000000 free against Card32's 50.
            Assert.Equal("Big", device.MaxFlashFreeSpaceVolumeInfo.Uri.Segments[1].TrimEnd('/'));
            // 8000 + 32000 + 16000 + 0 + 6000000000 = 6000056000.
            Assert.Equal(6000056000, device.TotalSpace);
            // Unlike Empty above, the scanner keeps its zero-total volume.
            Assert.Equal(1, new MoveitDeviceItem(scanner).VolumeCount);
        }

        [Fact]
        public void VolumeValuesExceptionsAndSettingsAreAsComputed()
        {
            VolumeInfo volume = new VolumeInfo { Uri = new Uri("usb://stick/Card/"), TotalSpace = 100, ImageFilesSize = 20, MusicFilesSize = 10, VideoFilesSize = 5, FreeSpace = 40 };
            // 100 total minus 40 free, 20 image, 10 music and 5 video leaves 25.
            Assert.Equal(25, volume.OtherFilesSize);
            // long.MinValue minus 1 free overflows, and the expected exception shows the
            // subtraction is checked rather than wrapping.
            Assert.Throws<OverflowException>(() => new VolumeInfo { TotalSpace = long.MinValue, FreeSpace = 1 }.OtherFilesSize);
            Assert.True(volume.IsOnExternalHardDisk);
            Assert.False(new VolumeInfo { Uri = new Uri("usb://none/Card/") }.IsOnExternalHardDisk);
            // Equality goes by Uri. A VolumeInfo or a Uri with the same value is equal; an object
            // null or a string is not, and a typed null throws.
            Assert.True(volume.Equals(new VolumeInfo { Uri = new Uri("usb://stick/Card/") }));
            Assert.True(volume.Equals(new Uri("usb://stick/Card/")));
            Assert.False(volume.Equals((object)null));
            Assert.False(volume.Equals("usb://stick/Card/"));
            Assert.Throws<ArgumentNullException>(() => volume.Equals((VolumeInfo)null));
            // The hash code agrees with that equality, so the set keeps only one of two volumes
            // with the same Uri.
            Assert.Single(new HashSet<VolumeInfo> { volume, new VolumeInfo { Uri = new Uri("usb://stick/Card/") } });
            string changed = null;
            volume.PropertyChanged += (sender, e) => changed = e.PropertyName;
            // The setter is expected to raise PropertyChanged with its own name, which the handler
            // captures.
            volume.VolumeCapacityDescription = "25 of 100";
            Assert.Equal("VolumeCapacityDescription", changed);

            MediaTransferException copy;
            using (MemoryStream stream = new MemoryStream())
            {
                // A binary round trip must keep the ErrorCode set here and the message.
                new BinaryFormatter().Serialize(stream, new MediaTransferException("failed") { ErrorCode = MediaTransferErrorCode.AccessDenied });
                stream.Position = 0;
                copy = (MediaTransferException)new BinaryFormatter().Deserialize(stream);
            }
            Assert.Equal(MediaTransferErrorCode.AccessDenied, copy.ErrorCode);
            Assert.Equal("failed", copy.Message);
            Assert.Equal(MediaTransferErrorCode.Unspecified, new MediaTransferException().ErrorCode);

            // A fixed virtual URI and one library folder per media kind, each with a trailing
            // slash.
            Assert.Equal(new Uri("virtual://appledevice/"), DeviceItem.ITunesUri);
            Assert.Equal("Ellemex MediaHome/Music/", DeviceItem.GetFolderByMediaKind(MediaKind.Music));
            Assert.Equal("Ellemex MediaHome/Photos/", DeviceItem.GetFolderByMediaKind(MediaKind.Picture));
            Assert.Equal("Ellemex MediaHome/Videos/", DeviceItem.GetFolderByMediaKind(MediaKind.Video));
        }
    }
}
