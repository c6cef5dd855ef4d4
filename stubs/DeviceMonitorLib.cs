// Stand-in for the device monitor (Ellemex.DeviceMonitorLib), the connector's event source: a host
// part that the example and the tests drive. They report device and file events through
// DeviceWatcher and batches of device file changes through DeviceFileMonitor.ReportChanges.
namespace Ellemex.DeviceMonitorLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Threading;
    using DeviceConnectorLib;

    public class DeviceChangedEventArgs : EventArgs
    {
        public NMDevS_EVENT_TYPE DeviceState { get; set; }

        public Uri DeviceUri { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public bool IsConnectedAtStartup { get; set; }
    }

    public class FileChangedEventArgs : EventArgs
    {
        public NMDevS_EVENT_TYPE FileState { get; set; }

        public string FilePath { get; set; }
    }

    /// <summary>
    /// Raises the connector's device and file events while it monitors.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private static readonly DeviceWatcher instance = new DeviceWatcher();

        private DeviceWatcher()
        {
        }

        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;

        public event EventHandler<FileChangedEventArgs> FileChanged;

        public static DeviceWatcher Instance
        {
            get { return instance; }
        }

        public bool IsMonitoring { get; private set; }

        public void StartMonitor()
        {
            this.IsMonitoring = true;
        }

        public void StopMonitor()
        {
            this.IsMonitoring = false;
        }

        /// <summary>
        /// Reports a device event, as the connector does while monitoring.
        /// </summary>
        public void ReportDeviceChanged(DeviceChangedEventArgs e)
        {
            EventHandler<DeviceChangedEventArgs> handler = this.DeviceChanged;
            if (this.IsMonitoring && handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Reports a file event, as the connector does while monitoring.
        /// </summary>
        public void ReportFileChanged(FileChangedEventArgs e)
        {
            EventHandler<FileChangedEventArgs> handler = this.FileChanged;
            if (this.IsMonitoring && handler != null)
            {
                handler(this, e);
            }
        }
    }

    public class DeviceFileChangedEventArgs : EventArgs
    {
        public string DriveName { get; set; }

        public string FilePath { get; set; }

        public string NewFilePath { get; set; }

        public NMDevS_EVENT_TYPE FileState { get; set; }
    }

    public class DeviceFileMonitorEventArgs : EventArgs
    {
        public DeviceFileMonitorEventArgs(IEnumerable<DeviceFileChangedEventArgs> changes)
        {
            this.DeviceFileChangedEventArgs = changes.ToList();
        }

        public IList<DeviceFileChangedEventArgs> DeviceFileChangedEventArgs { get; private set; }
    }

    /// <summary>
    /// Reports batches of file changes on the devices.
    /// </summary>
    public class DeviceFileMonitor
    {
        private static readonly List<DeviceFileMonitor> Monitors = new List<DeviceFileMonitor>();

        public DeviceFileMonitor(Dispatcher dispatcher)
        {
            lock (Monitors)
            {
                Monitors.Add(this);
            }
        }

        public event EventHandler<DeviceFileMonitorEventArgs> FileChanged;

        /// <summary>
        /// Reports one batch of changes to every monitor, as the device monitor does.
        /// </summary>
        public static void ReportChanges(IEnumerable<DeviceFileChangedEventArgs> changes)
        {
            DeviceFileMonitorEventArgs e = new DeviceFileMonitorEventArgs(changes);
            lock (Monitors)
            {
                foreach (DeviceFileMonitor monitor in Monitors)
                {
                    EventHandler<DeviceFileMonitorEventArgs> handler = monitor.FileChanged;
                    if (handler != null)
                    {
                        handler(monitor, e);
                    }
                }
            }
        }
    }
}
