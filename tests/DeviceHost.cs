/*
 * Acts as the shared xUnit fixture. It gives each run a fresh temp root and points the folder
 * connector, the library folder and the exclude-directory setting there. It then writes a
 * per-device settings file and lays out six devices as folders, each with a description file. Once
 * DeviceManager's device and file events are subscribed, it starts the monitor and blocks until
 * start-up is complete. The static helpers let tests add device folders, rewrite their volumes and
 * report events straight to DeviceWatcher. The assembly attribute turns off parallel runs because
 * these all act on process-wide singletons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DeviceConnectorLib;
using Ellemex.DeviceMonitorLib;
using Olymp.Sdk.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellemex.DeviceManagerLibrary.Tests
{
    /// <summary>
    /// Plays the host's part: lays out the devices of the start-up as folders of the connector
    /// stand-in, starts DeviceManager's monitor once for all tests and records what it reports.
    /// </summary>
    public sealed class DeviceHost
    {
        /// <summary>
        /// Caps of a writable USB handheld with a unique id; AddStick uses them unless a test
        /// passes caps without the USB bit.
        /// </summary>
        public const string UsbCaps = "NMDevS_CAPS_USB NMDevS_CAPS_SUPPORTS_WRITING NMDevS_CAPS_DEVICEUNIQUEIDENTIFIER NMDevS_DEVICE_CAPABILITY_HANDHELD";

        public const string FileSystemCaps = "NMDevS_FSCaps_SupportsCopyToLocalFSOperation NMDevS_FSCaps_SupportsCopyToFileSysOperation NMDevS_FSC_CanDeleteObject NMDevS_FSC_CanDeleteDirectory";

        /// <summary>
        /// The tests expect three connector lines from this value: AddBlackList for usb
        /// DCIM/My%20Pics/;Thumbs/ and for usb Temp/, and AddBlackListForRoot for wpd Android/. The
        /// bad entry and the empty nc list give none.
        /// </summary>
        public const string ExcludeDirectories = "usb|DCIM\\My Pics; Thumbs ||wpd:root|Android||usb|Temp||bad entry||nc|";

        /// <summary>
        /// Shared by all AddStick calls; Interlocked gives each call a distinct host, stick1,
        /// stick2 and so on.
        /// </summary>
        private static int deviceCount;

        public DeviceHost()
        {
            // A new GUID folder per run, so files from an earlier run are never seen.
            this.Root = Path.Combine(Path.GetTempPath(), "DeviceManagerTests-" + Guid.NewGuid().ToString("N"));
            FolderDeviceConnector.RootFolder = this.Root;
            Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder = Path.Combine(this.Root, "Library");
            Directory.CreateDirectory(Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder);
            Directory.CreateDirectory(Path.Combine(this.Root, "wifi"));
            // The nc folder holds no device; ShutdownConnectors later closes both the wifi and nc
            // schemes.
            Directory.CreateDirectory(Path.Combine(this.Root, "nc"));
            // Set before ExecuteMonitor, because the start-up events are expected to find the
            // black lists already sent.
            CommonSettings.Instance.ExcludeDirectories = ExcludeDirectories;
            // The element is keyed by the phone's HeuristicId; its volume described as Phone gets
            // the folders DCIM:Music.
            File.WriteAllText(
                Path.Combine(Ellemex.Framework.MediaLibrary.MediaLibrary.DefaultLibraryFolder, "DevicesSettings.xml"),
                "<Settings><Idphone-1><IndexFolders><Volume VolumeDescription='Phone' Folders='DCIM:Music' /></IndexFolders></Idphone-1></Settings>");

            // Volumes are listed Card first, so the tests can see them reordered; one music file
            // sits on Main.
            AddDevice("usb", "Stick", "<Device Name='Stick' Caps='" + UsbCaps + "' FSCaps='" + FileSystemCaps + "' UniqueId='stick-1' HeuristicId='h-stick' TypeId='VID_0781' MethodId='usbms'>"
                + "<Metadata Key='NMDevS_Metedata_DeviceUrl' Value='http://stick.example/' />"
                + "<Volume Folder='Card' Description='SD card' Type='NMDevVolume_HardDisk' Total='32000000000' Free='10000000000' Writable='true' />"
                + "<Volume Folder='Main' Description='Internal' Type='NMDevVolume_Internal_Flash' Total='8000000000' Free='2000000000' Writable='true' /></Device>",
                "Main/Music/a.mp3");
            // The empty Android folder is the one black-listed for the wpd root.
            AddDevice("wpd", "phone", "<Device Name='Phone' Caps='NMDevS_CAPS_MTP NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_PDA' FSCaps='" + FileSystemCaps + "' UniqueId='u-phone' HeuristicId='phone-1' TypeId='VID_04e8' MethodId='mtp'>"
                + "<Volume Folder='SD' Type='NMDevVolume_HardDisk' Total='4000' Free='1000' Writable='true' />"
                + "<Volume Folder='Phone' Type='NMDevVolume_Internal_Flash' Total='2000' Free='500' Writable='true' /></Device>",
                "Phone/DCIM/p.jpg", "Phone/Music/m.mp3", "Phone/Videos/pv.mp4", "Phone/Android/", "SD/Videos/v.mp4", "SD/Other/o.mp3");
            // The usb and dcim entries below share HeuristicId cam-1.
            AddDevice("usb", "cam", "<Device Name='Camera' Caps='NMDevS_CAPS_USB NMDevS_CAPS_DIGITAL_CAMERA NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE' HeuristicId='cam-1'>"
                + "<Volume Folder='Card' Type='NMDevVolume_HardDisk' Total='1000' Free='100' /></Device>",
                "Card/DCIM/c.jpg");
            AddDevice("dcim", "cam", "<Device Name='DCIM' Caps='NMDevS_CAPS_DIGITAL_CAMERA NMDevS_DEVICE_CAPABILITY_STILLIMGCAPTURE' HeuristicId='cam-1'>"
                + "<Volume Folder='DCIM' Type='NMDevVolume_HardDisk' Total='1000' Free='100' /></Device>",
                "DCIM/c.jpg");
            AddDevice("wifi", "tv", "<Device Name='TV' Caps='NMDevS_DEVICE_CAPABILITY_PWG NMDevS_DEVICE_CAPABILITY_UPnP NMDevS_CAPS_UPnP_Uri' HeuristicId='tv-1'>"
                + "<Volume Folder='Media' Type='NMDevVolume_HardDisk' Total='1000' Free='100' /></Device>");
            // Only a music cap, so this device gets no known type.
            AddDevice("nokia", "odd", "<Device Name='Odd' Caps='NMDevS_CAPS_SUPPORTS_MUSIC' HeuristicId='odd-1'>"
                + "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='100' /></Device>");

            // ToList copies Received inside the handler, so each event keeps what had reached the
            // connector when it was raised.
            DeviceManager.Instance.DeviceChanged += (sender, e) => this.Events.Enqueue(Tuple.Create(e, FolderDeviceConnector.Received.ToList()));
            DeviceManager.Instance.FileChanged += (sender, e) => this.FileEvents.Enqueue(e);
            // Handlers are attached before the monitor starts, so no start-up event is missed.
            DeviceManager.Instance.ExecuteMonitor();
            // Six devices connect but only five events come, because the dcim entry raises no
            // event of its own; CameraIsReportedOnlyOnceItsDcimEntryArrives expects the same.
            WaitFor(() => DeviceManager.Instance.ConnectedDevices.Count() == 6 && this.Events.Count == 5);
            this.StartUpDevices = DeviceManager.Instance.ConnectedDevices.ToList();
        }

        public IList<DeviceItem> StartUpDevices { get; private set; }

        public string Root { get; private set; }

        /// <summary>
        /// Gets what DeviceManager reported, each with what the connector had received by then.
        /// </summary>
        public ConcurrentQueue<Tuple<DeviceChangedEventArgs, List<string>>> Events { get; } = new ConcurrentQueue<Tuple<DeviceChangedEventArgs, List<string>>>();

        public ConcurrentQueue<FileChangedEventArgs> FileEvents { get; } = new ConcurrentQueue<FileChangedEventArgs>();

        public static DeviceItem Device(string uri)
        {
            // Compares Uri values, and Single throws when no device or more than one matches.
            return DeviceManager.Instance.ConnectedDevices.Single(device => device.DeviceUri == new Uri(uri));
        }

        /// <summary>
        /// Lays out a device folder with its description, a folder per volume and the given files
        /// (paths ending in '/' are folders); returns the device URI.
        /// </summary>
        public static Uri AddDevice(string scheme, string host, string description, params string[] paths)
        {
            string folder = Path.Combine(FolderDeviceConnector.RootFolder, scheme, host);
            XElement device = XElement.Parse(description);
            // Each volume gets a folder even when no file is placed in it.
            foreach (XElement volume in device.Elements("Volume"))
            {
                Directory.CreateDirectory(Path.Combine(folder, (string)volume.Attribute("Folder")));
            }
            foreach (string path in paths)
            {
                string local = Path.Combine(folder, path);
                // For a path ending in '/', GetDirectoryName drops only the slash, so the folder
                // itself is created; for a file, its parent is.
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                if (!path.EndsWith("/", StringComparison.Ordinal))
                {
                    File.WriteAllText(local, "content of " + path);
                }
            }
            // The description is saved only after the folders and files exist.
            device.Save(Path.Combine(folder, FolderDeviceConnector.DescriptionFileName));
            return new Uri(scheme + "://" + host + "/");
        }

        /// <summary>
        /// A USB stick of its own for a test that changes it, with one volume holding a file.
        /// </summary>
        public static Uri AddStick(string caps = UsbCaps)
        {
            // Incrementing before use makes the first host stick1.
            string host = "stick" + Interlocked.Increment(ref deviceCount);
            return AddDevice("usb", host, "<Device Name='" + host + "' Caps='" + caps + "' FSCaps='" + FileSystemCaps + "' UniqueId='" + host + "'>"
                + "<Volume Folder='Main' Type='NMDevVolume_HardDisk' Total='1000' Free='400' Writable='true' /></Device>", "Main/Music/a.mp3");
        }

        /// <summary>
        /// Reports the device's log-in and returns the device that DeviceManager made of it.
        /// </summary>
        public static DeviceItem Connect(Uri uri)
        {
            // The device is read with no wait, so the tests rely on the report being handled
            // before Report returns.
            Report(NMDevS_EVENT_TYPE.enDeviceLoggedIn, uri);
            return DeviceManager.Instance.GetConnectedDevice(uri);
        }

        /// <summary>
        /// Reports a device event as the connector's monitor does.
        /// </summary>
        public static void Report(NMDevS_EVENT_TYPE state, Uri deviceUri)
        {
            // Goes straight to DeviceWatcher, bypassing the connector's own monitor.
            DeviceWatcher.Instance.ReportDeviceChanged(new DeviceChangedEventArgs { DeviceState = state, DeviceUri = deviceUri });
        }

        public static void SetVolumes(Uri deviceUri, string volumes)
        {
            // Only the description changes; the volume folders stay on disk, and the device sees
            // the new values at its next reported event.
            string file = FolderDeviceConnector.GetLocalPath(deviceUri) + "/" + FolderDeviceConnector.DescriptionFileName;
            XElement device = XElement.Load(file);
            device.Elements("Volume").Remove();
            // Wrapping the fragment in one Volumes element lets several siblings or an empty
            // string parse; only the children are added.
            device.Add(XElement.Parse("<Volumes>" + volumes + "</Volumes>").Elements());
            device.Save(file);
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test once 30 seconds have passed; the condition is checked before each
                // 20 ms sleep.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(20);
            }
        }
    }

    [CollectionDefinition("Device host")]
    public sealed class DeviceHostCollection : ICollectionFixture<DeviceHost>
    {
    }
}
