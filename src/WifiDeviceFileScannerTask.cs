using System;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.DeviceManagerLibrary
{
    /// <summary>
    /// Carries the root folder of a wifi device scan that has started.
    /// </summary>
    public class WifiDeviceFileScannerEventArgs : EventArgs
    {
        public WifiDeviceFileScannerEventArgs(Uri rootFolder)
        {
            this.RootFolder = rootFolder;
        }

        public Uri RootFolder { get; private set; }
    }

    /// <summary>
    /// Scans a volume of a wifi device. TaskStarted is raised when the scan starts, so the device
    /// under that root can browse its files; the scan itself is that of a FileScannerTask.
    /// </summary>
    public class WifiDeviceFileScannerTask : FileScannerTask
    {
        public WifiDeviceFileScannerTask(LibraryAdapter libraryAdapter, Drive drive, Uri rootFolder, GenericFileSystem fileSystem, FileScannerSettings settings)
            : base(libraryAdapter, drive, rootFolder, fileSystem, settings)
        {
        }

        /// <summary>
        /// Occurs when a wifi device scan starts.
        /// </summary>
        public static event EventHandler<WifiDeviceFileScannerEventArgs> TaskStarted;

        protected override void Execute()
        {
            EventHandler<WifiDeviceFileScannerEventArgs> handler = TaskStarted;
            if (handler != null)
            {
                handler(this, new WifiDeviceFileScannerEventArgs(this.RootFolder));
            }
            base.Execute();
        }
    }
}
