/*
 * Builds a throwaway folder tree in the temp directory that stands for a USB stick with one
 * volume, and points the folder-backed connector at it. It then drives the device layer in one
 * straight sequence: start monitoring, poll for the device, print its volumes, index it, copy a
 * file each way, eject, dispose, and delete the tree. Each wait is a bounded poll of 500 rounds of
 * 20 ms, so it lasts about ten seconds at most.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceConnectorLib;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;

namespace Ellemex.DeviceManagerLibrary.Example
{
    /// <summary>
    /// Lays out a USB stick as folders of the connector stand-in, lets DeviceManager find it,
    /// prints it, indexes its media, copies a file to it and back, and ejects it.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own
            // root and runs do not collide.
            string root = Path.Combine(Path.GetTempPath(), "DeviceManagerExample-" + Guid.NewGuid().ToString("N"));
            string stick = Path.Combine(root, "usb", "stick");
            Directory.CreateDirectory(Path.Combine(stick, "Main", "Music"));
            File.WriteAllText(Path.Combine(stick, "Main", "Music", "song.mp3"), "a song");
            File.WriteAllText(Path.Combine(stick, "Main", "photo.jpg"), "a photo");
            // The Volume's Folder value 'Main' matches the folder created above, and the Caps and
            // FSCaps words are names from the connector's flag enums.
            File.WriteAllText(
                Path.Combine(stick, FolderDeviceConnector.DescriptionFileName),
                "<Device Name='Example Stick' Caps='NMDevS_CAPS_USB NMDevS_CAPS_SUPPORTS_WRITING NMDevS_DEVICE_CAPABILITY_HANDHELD'"
                + " FSCaps='NMDevS_FSCaps_SupportsCopyToLocalFSOperation NMDevS_FSCaps_SupportsCopyToFileSysOperation NMDevS_FSC_CanDeleteObject' HeuristicId='example-1'>"
                + "<Volume Folder='Main' Description='Main volume' Type='NMDevVolume_HardDisk' Total='16000000' Free='12000000' Writable='true' /></Device>");
            FolderDeviceConnector.RootFolder = root;

            DeviceManager manager = DeviceManager.Instance;
            manager.ExecuteMonitor();
            DeviceItem device = null;
            // The loop ends as soon as ConnectedDevices holds an entry, or after 500 × 20 ms ≈ 10
            // s.
            for (int wait = 0; wait < 500 && device == null; wait++)
            {
                Thread.Sleep(20);
                device = manager.ConnectedDevices.FirstOrDefault();
            }
            // Returns 1 before reaching the cleanup at the end.
            if (device == null)
            {
                Console.WriteLine("No device found.");
                return 1;
            }

            Console.WriteLine("Found {0}: {1}, {2} volume(s)", device.Name, device.DeviceType, device.VolumeCount);
            foreach (VolumeInfo volume in device.Volumes)
            {
                Console.WriteLine("  {0} ({1}): {2} of {3} bytes free", volume.Uri, volume.VolumeDisplayName, volume.FreeSpace, volume.TotalSpace);
            }

            DeviceMediaLibraryIndexingManager.Instance.StartScanning(device);
            // Stops when the device leaves the scan, or after about 10 s, so the listing below may
            // be partial.
            for (int wait = 0; wait < 500 && DeviceMediaLibraryIndexingManager.Instance.CheckIfDeviceIsInScan(device.DeviceUri); wait++)
            {
                Thread.Sleep(20);
            }
            Console.WriteLine("Indexed into the device library:");
            foreach (Uri file in MediaLibraries.DeviceLibrary.Library.Drives.SelectMany(drive => drive.Files))
            {
                Console.WriteLine("  " + file);
            }

            string pcFile = Path.Combine(root, "note.mp3");
            File.WriteAllText(pcFile, "a note");
            // The device builds the target path from the name, the extension, the current volume's
            // URI and the Music kind.
            Uri onDevice = new Uri(device.GetTargetPath("note", ".mp3", device.CurrentVolumeInfo.Uri, MediaKind.Music));
            Console.WriteLine("Copied to the device: " + device.CopyFile(new Uri(pcFile), onDevice, null, 0, null));
            // Copies the device file back to back.mp3 under the root, so both directions are
            // exercised.
            Console.WriteLine("Copied back: " + device.CopyFile(onDevice, new Uri(Path.Combine(root, "back.mp3")), null, 0, null));

            manager.EjectDevice(device);
            Console.WriteLine(manager.ConnectedDevices.Any() ? "The device is still there." : "Ejected: the device is gone.");
            manager.Dispose();
            // The recursive delete removes the stick folder along with note.mp3 and back.mp3.
            Directory.Delete(root, true);
            return 0;
        }
    }
}
