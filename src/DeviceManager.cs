/*
 * Keeps a process-wide list of connected devices and raises DeviceChanged and FileChanged for its
 * subscribers. Devices enter and leave the list from four sources: DeviceWatcher events once
 * ExecuteMonitor has run, a startup scan over a fixed set of URI schemes, AirBurnServer Wi-Fi
 * events, and explicit RemoveDevice or EjectDevice calls. Every source except AirBurnServer is
 * routed through deviceWatcher_DeviceChanged, which changes the list under deviceUpdateLock and
 * then decides which event, if any, to pass on. The list itself is guarded by devicesLock, and
 * readers always get a copy or a single lookup. COM accessors obtained through UriAccessFactory
 * are released in finally blocks, and a small split helper parses the exclusion settings.
 */
namespace Ellemex.DeviceManagerLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using DeviceConnectorLib;
    using Ellemex.DeviceMonitorLib;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Library.Extensions;
    using Ellemex.Library.Helper;
    using NMCoFoundationLib;
    using NMDataServicesLib;
    using Olymp.Sdk.Helper;
    using Olymp.Sdk.Properties;

    /// <summary>
    /// Provides the ability to manage the list of connected devices.
    /// </summary>
    public sealed class DeviceManager : IDisposable
    {
        #region Construct / Destruct

        /// <summary>
        /// Static field initializers run before the static constructor body. The private
        /// constructor, with its AirBurnServer setup, therefore runs before the accessor
        /// registrations below.
        /// </summary>
        private static readonly DeviceManager instance = new DeviceManager();

        /// <summary>
        /// Set when the monitor thread starts. ShutdownConnectors acts only while it is set and
        /// clears it, so a second call does nothing until the monitor runs again.
        /// </summary>
        private static bool isDetectConnectedDevice;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceManager"/> class.
        /// </summary>
        private DeviceManager()
        {
            Ellemex.Library.Diagnostics.Trace.SetMark(GetType().FullName + " (.ctor)");
            // The handler is subscribed before Initialize, so a DeviceChanged raised during
            // initialization still reaches it.
            AirBurnServer.Instance.DeviceChanged += airBurnServer_DeviceChanged;
            AirBurnServer.Instance.Initialize();
        }

        /// <summary>
        /// Initializes static members of the <see cref="DeviceManager"/> class.
        /// </summary>
        static DeviceManager()
        {
            Ellemex.Library.Diagnostics.Trace.SetMark(typeof(DeviceManager).FullName + " (.cctor)");

            // Pairs each connector interface type with an accessor name. Later OpenUriAs and
            // GetAccessorForId calls in this class ask UriAccessFactory for these types.
            UriAccessFactory.AddAccessor(typeof(INMDevSDeviceInfo), "NMDevS.Accessor.DeviceInfo");
            UriAccessFactory.AddAccessor(typeof(INMDSDeviceControl), "NMDevS.Accessor.DeviceControl");
            UriAccessFactory.AddAccessor(typeof(INMDevSPlaceholderTranslator), "NMDevS.Accessor.PlaceholderTranslator");
            UriAccessFactory.AddAccessor(typeof(INMDevSShutdown), "NMDevS.Accessor.Shutdown");
            UriAccessFactory.AddAccessor(typeof(INMDevSLogin), "NMDevS.Accessor.Login");
            UriAccessFactory.AddAccessor(typeof(INMDevSLoginWithPermanentToken), "NMDevS.Accessor.Login.With.Permanent.Token");
#pragma warning disable 0618
            UriAccessFactory.AddAccessor(typeof(INMDevSetSyncPath), "NMDevS.Accessor.SetSyncPath");
#pragma warning restore 0618
            UriAccessFactory.AddAccessor(typeof(INMDSPCSharing), "NMDevS.Accessor.PCSharing");
            UriAccessFactory.AddAccessor(typeof(INMDevSScanConfig), "NMDevS.Accessor.ScanConfig");
            UriAccessFactory.AddAccessor(typeof(INMDevSWPDDeviceInfo), "NMDevS.Accessor.WPDDeviceInfo");
        }
        #endregion
        #region Property/Indexter/Event

        /// <summary>
        /// The shared device list. Every read and write takes devicesLock, and callers outside a
        /// lock only ever see copies.
        /// </summary>
        private readonly List<DeviceItem> devices = new List<DeviceItem>();
        /// <summary>
        /// Serializes the check-then-change sequences in deviceWatcher_DeviceChanged. Without it,
        /// two events could both pass ContainsDeviceUri before either one adds the device.
        /// devicesLock only protects each single list operation.
        /// </summary>
        private readonly object deviceUpdateLock = new object();
        private readonly object devicesLock = new object();

        /// <summary>
        /// Gets the list of connected devices.
        /// </summary>
        public IEnumerable<DeviceItem> ConnectedDevices
        {
            get
            {
                IEnumerable<DeviceItem> connectedDevices = null;
                lock (devicesLock)
                {
                    // Copies under the lock, so callers can enumerate the result while events keep
                    // changing the list.
                    connectedDevices = new List<DeviceItem>(devices);
                }
                return connectedDevices;
            }
        }
        /// <summary>
        /// Occurs when a device has been connected, removed, refreshed or disconnected.
        /// </summary>
        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;

        /// <summary>
        /// Occurs when a file has been moved, deleted, added or changed.
        /// </summary>
        public event EventHandler<FileChangedEventArgs> FileChanged;

        /// <summary>
        /// Gets the name for DCIM folder
        /// </summary>
        public static string DCIMFolderName
        {
            get
            {
                // Lowercase on purpose. It is compared against a URI scheme in UpdateDeviceInfo,
                // and used as an AbsoluteUri prefix in deviceWatcher_DeviceChanged.
                return "dcim";
            }
        }
        #endregion
        #region Method

        /// <summary>
        /// Gets a singleton instance of the device manager.
        /// </summary>
        public static DeviceManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Gets a instance of <see cref="bool"/> indicating the device is connected or not.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static bool IsDeviceConnected(DeviceItem device)
        {
            // A device counts as connected only when its URI opens as a directory and a
            // device-info accessor can be obtained for the root (null id). Any exception is traced
            // and the result is false.
            INMDSDirectory directory = null;
            INMDevSDeviceInfo deviceInfo = null;
            bool isConnected = false;

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            try
            {
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(device.DeviceUri);
                if (directory != null)
                {
                    // Used only in the trace message below.
                    var displayName = directory.GetDisplayNameForId(null, 0u);
                    deviceInfo = UriAccessFactory.GetAccessorForId<INMDevSDeviceInfo>(directory, null);
                    if (deviceInfo != null)
                    {
                        Trace.TraceInformation(displayName + " Device is Connected.");
                        isConnected = true;
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                // FinalReleaseComObject drops every runtime-callable-wrapper reference. Both
                // objects are released whether the checks succeeded, failed or threw.
                if (deviceInfo != null)
                {
                    Marshal.FinalReleaseComObject(deviceInfo);
                }
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
            return isConnected;
        }

        /// <summary>
        /// Eject a connected device.
        /// </summary>
        /// <param name="device">The device item.</param>
        public void EjectDevice(DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Removal comes first and raises the removal event through the normal handler. Non-USB
            // devices are only dropped from the list and are never ejected.
            RemoveDevice(device);

            if (device.IsUSBDevice)
            {
                device.Eject();
            }
        }

        /// <summary>
        /// Removes device from current device collection.
        /// </summary>
        /// <param name="device">The device item.</param>
        public void RemoveDevice(DeviceItem device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            // Builds a synthetic removal event and feeds it through the same handler as watcher
            // events. If the URI is not listed, RemoveDisconnectedDevice returns false and no
            // event is raised.
            DeviceChangedEventArgs e = new DeviceChangedEventArgs
            {
                DeviceState = NMDevS_EVENT_TYPE.enDeviceRemoved,
                DeviceUri = device.DeviceUri
            };

            deviceWatcher_DeviceChanged(this, e);
        }

        /// <summary>
        /// Gets the connected device object by the file uri.
        /// </summary>
        /// <param name="itemUri">The file uri.</param>
        public DeviceItem GetConnectedDevice(Uri itemUri)
        {
            if (itemUri != null && !itemUri.IsFile)
            {
                return GetDeviceByUri(GetRootUri(itemUri));
            }
            return null;
        }

        /// <summary>
        /// Gets the root uri of the specified uri.
        /// </summary>
        /// <param name="uri">The uri.</param>
        public static Uri GetRootUri(Uri uri)
        {
            if (uri != null && uri.Scheme != null && uri.Host != null)
            {
                string userinfo = uri.UserInfo;
                if (!string.IsNullOrEmpty(userinfo))
                {
                    userinfo += "@";
                }
                return new Uri(uri.Scheme + "://" + userinfo + uri.Host + "/");
            }
            return null;
        }

        /// <summary>
        /// Executes the device monitor.
        /// </summary>
        public void ExecuteMonitor()
        {
            // Runs monitoring on a pool thread so the caller is not blocked by the startup scan.
            // The string is passed as state and traced.
            SimpleTaskThreadPool.QueueUserWorkItem(ExecuteMonitorThread, "Start Execute Monitor Devices.");
        }

        /// <summary>
        /// Reports that a file has been changed.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        private void ReportFileChanged(FileChangedEventArgs e)
        {
            // Raised on whichever thread delivered the watcher event.
            if (FileChanged != null)
            {
                FileChanged(this, e);
            }
        }

        /// <summary>
        /// Returns the first listed device whose DeviceUri equals the given URI, or null when none
        /// does.
        /// </summary>
        private DeviceItem GetDeviceByUri(Uri uri)
        {
            lock (devicesLock)
            {
                return devices.Where(deviceItem => deviceItem.DeviceUri.Equals(uri)).FirstOrDefault();
            }
        }

        /// <summary>
        /// Only an existence test. Callers that insert must hold deviceUpdateLock so the test and
        /// the following Add stay together.
        /// </summary>
        private bool ContainsDeviceUri(Uri uri)
        {
            lock (devicesLock)
            {
                return devices.Where(deviceItem => deviceItem.DeviceUri.Equals(uri)).Any();
            }
        }


        /// <summary>
        /// Executes device monitor.
        /// </summary>
        /// <param name="obj">The thread pool object</param>
        private void ExecuteMonitorThread(object obj)
        {
            if (obj != null)
            {
                // Any non-string state is replaced by a fixed trace text.
                Trace.TraceInformation((obj as string) ?? " ExecuteMonitorThread ");
            }

            // Set before any connector is touched, so ShutdownConnectors will close the wifi and
            // nc connectors from now on.
            isDetectConnectedDevice = true;

            // Handlers are attached before StartMonitor, so no early watcher event is lost.
            DeviceWatcher.Instance.DeviceChanged += deviceWatcher_DeviceChanged;
            DeviceWatcher.Instance.FileChanged += fileWatcher_FileChanged;
            DeviceWatcher.Instance.StartMonitor();

            // During application shutdown the startup scan is skipped entirely.
            if (SimpleTaskThreadPool.IsApplicationClosing)
            {
                return;
            }

            // Picks up devices that were already attached before monitoring began. They are
            // reported with IsConnectedAtStartup set.
            DetectConnectedDevice();
        }

        /// <summary>
        /// Returns false for a URI that is already listed, so duplicate connect events raise
        /// nothing. New entries are always MoveitDeviceItem instances. Virtual devices skip
        /// UpdateDeviceInfo. A true result is what lets the caller raise an event.
        /// </summary>
        private bool InsertConnectedDevice(Uri deviceUri, bool isVirtual, bool isConnectedAtStartup)
        {
            if (!ContainsDeviceUri(deviceUri))
            {
                DeviceItem device = new MoveitDeviceItem(deviceUri);
                device.IsConnectedAtStartup = isConnectedAtStartup;
                Trace.TraceInformation("Insert A Connected Device: " + deviceUri.AbsoluteUri);
                lock (devicesLock)
                {
                    devices.Add(device);
                }
                if (!isVirtual)
                {
                    UpdateDeviceInfo(deviceUri);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets DeviceStatus to removed before taking the item out of the list, so code still
        /// holding the item can see the new status. Returns false when the URI was not listed.
        /// </summary>
        private bool RemoveDisconnectedDevice(Uri deviceUri)
        {
            DeviceItem device = GetDeviceByUri(deviceUri);
            if (device != null)
            {
                Trace.TraceInformation("Remove A Disconnected Device: " + deviceUri.AbsoluteUri);
                device.DeviceStatus = NMDevS_EVENT_TYPE.enDeviceRemoved;
                lock (devicesLock)
                {
                    devices.Remove(device);
                }
                return true;
            }
            return false;
        }

        private void UpdateDeviceInfo(Uri deviceUri)
        {
            if (deviceUri == null || !deviceUri.Scheme.Equals(DCIMFolderName, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            List<DeviceItem> snapshot;
            lock (devicesLock)
            {
                snapshot = devices.ToList();
            }
            foreach (var device in snapshot)
            {
                var listedDeviceUri = device.DeviceUri;
                if (!listedDeviceUri.Equals(deviceUri) && listedDeviceUri.Host.Equals(deviceUri.Host, StringComparison.CurrentCultureIgnoreCase))
                {
                    Trace.TraceInformation("Update device capabilities for " + listedDeviceUri.ToString());
                    device.UpdateDeviceCapabilities(listedDeviceUri);
                }
            }
        }

        /// <summary>
        /// One parsed exclusion rule. isRootFolderOnly comes from the schema part having more than
        /// one colon-separated element. directoryNames holds escaped paths that each end in "/".
        /// </summary>
        private struct ExcludeScanDirectoriesInfo
        {
            public bool isRootFolderOnly;
            public IEnumerable<string> directoryNames;
        }

        /// <summary>
        /// Proccess black list
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="blackList"></param>
        private static void ProcessScanBlackList(String schema, IList<ExcludeScanDirectoriesInfo> blackList)
        {
            INMDevSScanConfig accessor = null;
            try
            {
                Uri schemaUri = new Uri(schema + "://");
                accessor = UriAccessFactory.OpenUriAs<INMDevSScanConfig>(schemaUri);
                if (accessor == null)
                {
                    return;
                }
                foreach (var blackEntry in blackList)
                {
                    if (blackEntry.isRootFolderOnly)
                        accessor.AddBlackListForRoot(blackEntry.directoryNames.ToArray());
                    else
                        accessor.AddBlackList(blackEntry.directoryNames.ToArray());
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                if (accessor != null)
                {
                    Marshal.FinalReleaseComObject(accessor);
                }
            }
        }
        /// <summary>
        /// Proccess a schema type.
        /// </summary>
        /// <param name="schema">The schema type name.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ProcessSchema(string schema)
        {
            INMDSDirectory directory = null;
            try
            {
                Trace.TraceInformation("start Process Schema {0}", schema);
                Uri uri = new Uri(schema + "://");
                Trace.TraceInformation("open Uri {0}", uri.AbsolutePath);
                directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(uri);
                if (directory == null)
                {
                    Trace.TraceInformation("open Uri failed");
                    return;
                }
                INMCFStringEnumerator enumeration = directory.EnumChildrenIds(0);
                Trace.TraceInformation("EnumChildrenIds");
                while (enumeration.MoveNext())
                {
                    Trace.TraceInformation("*****ProcessSchema eum.GetCurrent():{0}", enumeration.GetCurrent());
                    INMDSDirEntrySourceInfo source = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, enumeration.GetCurrent());

                    // Each child URI is opened again in ReportDeviceConnectedEvent, which supplies
                    // the display name and sends the event through the common handler.
                    ReportDeviceConnectedEvent(new Uri(source.GetUri()));
                    // ReleaseComObject decrements a single reference, unlike the
                    // FinalReleaseComObject used for the directory.
                    Marshal.ReleaseComObject(source);

                    // The enumeration stops early when the application is closing.
                    if (SimpleTaskThreadPool.IsApplicationClosing)
                    {
                        break;
                    }
                }
                Marshal.ReleaseComObject(enumeration);
                Trace.TraceInformation("Process Schema finish");
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Determines whether the device uri is EllemexCloud drive
        /// </summary>
        /// <param name="deviceUri">uri to be checked</param>
        /// <returns><c>true</c> if <paramref name="deviceUri"/> is EllemexCloud drive; otherwise <c>false</c>.</returns>
        public static bool IsNCDevice(Uri deviceUri)
        {
            // True only when the scheme is "nc" and the host matches the fixed name, both
            // case-insensitively. A null URI throws.
            if (deviceUri == null)
                throw new ArgumentNullException("deviceUri");

            return deviceUri.Scheme.Equals("nc", StringComparison.OrdinalIgnoreCase) && deviceUri.Host.Equals("mynerocloudstorage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closes only the wifi and nc connectors, and only once per run of the monitor. If
        /// ExecuteMonitor never ran, nothing happens.
        /// </summary>
        public static void ShutdownConnectors()
        {
            if (isDetectConnectedDevice)
            {
                isDetectConnectedDevice = false;
                ShutdownConnector("wifi://");
                ShutdownConnector("nc://");   // For Ellemex Cloud
            }
        }

        /// <summary>
        /// Shut down the device connector.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void ShutdownConnector(string schema)
        {
            // The work runs on a dedicated thread, and Join makes the caller wait until
            // CloseDevices returns. Exceptions are traced inside that thread, so none reach the
            // caller.
            Thread thread = new Thread(() =>
            {
                try
                {
                    INMDevSShutdown shutdown = UriAccessFactory.OpenUriAs<INMDevSShutdown>(new Uri(schema));
                    if (shutdown != null)
                    {
                        shutdown.CloseDevices();
                        Marshal.FinalReleaseComObject(shutdown);
                    }
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            });
            thread.Start();
            thread.Join();
        }
        /// <summary>
        /// Detects the device connector.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DetectConnectedDevice()
        {
            // Reads the exclusion settings once, then visits the schemes in Schemas order. Each
            // scheme's blacklist is applied before its children are enumerated, so the scan config
            // is in place first. The loop stops between schemes when the application is closing.
            Trace.TraceInformation("DetectConnectedDevice come.");
            try
            {
                using (Profiler.CreateSample("DeviceManager.DetectConnectedDevice"))
                {
                    var excludedDirectories = ExcludedDirectories;
                    Trace.TraceInformation("CreateSample.");
                    foreach (string schema in Schemas)
                    {
                        Trace.TraceInformation("excludedDirectories.");
                        IList<ExcludeScanDirectoriesInfo> blackList = null;
                        // Schemes without an entry in the settings are scanned with no blacklist.
                        if (excludedDirectories.TryGetValue(schema, out blackList))
                        {
                            ProcessScanBlackList(schema, blackList);
                        }
                        ProcessSchema(schema);

                        if (SimpleTaskThreadPool.IsApplicationClosing)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                Trace.TraceInformation("DetectConnectedDevice exit.");
            }
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ReportDeviceConnectedEvent(Uri deviceUri)
        {
            // Opens the URI as a directory only to confirm it exists and to read its display name.
            // It then builds a LoggedIn event with IsConnectedAtStartup set. DeviceId is left
            // unset, so the handler treats the device as non-virtual. A device the watcher already
            // listed is dropped as a duplicate by InsertConnectedDevice.
            INMDSDirectory directory = null;
            try
            {
                using (Profiler.CreateSample("DeviceManager.ReportDeviceConnectedEvent"))
                {
                    directory = UriAccessFactory.OpenUriAs<INMDSDirectory>(deviceUri);
                    if (directory != null)
                    {
                        DeviceChangedEventArgs arguments = new DeviceChangedEventArgs
                        {
                            DeviceState = NMDevS_EVENT_TYPE.enDeviceLoggedIn,
                            DeviceUri = deviceUri,
                            DeviceName = directory.GetDisplayNameForId(null, 0u),
                            IsConnectedAtStartup = true,
                        };

                        deviceWatcher_DeviceChanged(this, arguments);
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
            finally
            {
                if (directory != null)
                {
                    Marshal.FinalReleaseComObject(directory);
                }
            }
        }

        /// <summary>
        /// Reports that a device has been changed.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        private void ReportDeviceChanged(DeviceChangedEventArgs e)
        {
            // The local copy keeps a subscriber that unsubscribes between the null check and the
            // call from causing a null invocation.
            var tempEvent = DeviceChanged;
            if (tempEvent != null)
            {
                tempEvent(this, e);
            }
        }

        /// <summary>
        /// A new array is built on every read. The order sets the scan order: usb and wpd are
        /// scanned before dcim, so UpdateDeviceInfo finds the same-host devices already listed when
        /// a dcim URI is inserted.
        /// </summary>
        private static string[] Schemas
        {
            get
            {
                return new[]
                {
                    "as", 
                    "psp",
                    "usb", 
                    "wpd",
                    "dcim",
                    "nokia",
                    "scom",
                    "wifi",
                    "wia",
                    "nc"
                };
            }
        }

        private static IDictionary<string, IList<ExcludeScanDirectoriesInfo>> ExcludedDirectories
        {
            get
            {   // Key:schema Value:excluded directories
                // Format: rules are separated by "||", each rule is "schema[:x]|dir;dir". For
                // example, "usb:root|DCIM;Music\Old||wpd|Temp" gives usb a root-only rule with
                // "DCIM/" and "Music/Old/", and gives wpd a general rule with "Temp/".
                var result = new Dictionary<string, IList<ExcludeScanDirectoriesInfo>>();

                var deviceDirectoriesArray = CommonSettings.Instance.ExcludeDirectories.SplitEx("||");
                foreach (var deviceDir in deviceDirectoriesArray)
                {
                    var deviceAndDirArray = deviceDir.SplitEx('|');
                    // A rule without exactly one "|" separator is skipped.
                    if (deviceAndDirArray.Count() == 2)
                    {
                        var deviceUriArray = deviceAndDirArray[0].SplitEx(':');
                        if (deviceUriArray.Count() > 0)
                        {
                            // Backslashes become "/". Each path element is trimmed, escaped and
                            // followed by "/". For example, " My Photos\2020" becomes
                            // "My%20Photos/2020/".
                            var directoryStrArray = deviceAndDirArray[1].SplitEx(';').Select(dir => dir.Replace('\\', Path.AltDirectorySeparatorChar)).Select(dir =>
                            {
                                string escapedDataString = "";

                                string[] dirElements = dir.SplitEx(Path.AltDirectorySeparatorChar);

                                foreach (var dirElement in dirElements)
                                {
                                    escapedDataString = escapedDataString + Uri.EscapeDataString(dirElement.Trim()) + Path.AltDirectorySeparatorChar;
                                }
                                return escapedDataString;
                            }).ToArray();
                            // A directory part made only of separators, such as ";;", yields no
                            // names and the rule is dropped.
                            if (directoryStrArray.Count() > 0)
                            {
                                string schema = deviceUriArray[0];
                                // Several rules for the same schema accumulate in one list. Only
                                // the text before the first colon is the key.
                                if (!result.ContainsKey(schema))
                                {
                                    result.Add(schema, new List<ExcludeScanDirectoriesInfo>());
                                }
                                result[schema].Add(new ExcludeScanDirectoriesInfo { isRootFolderOnly = deviceUriArray.Count() > 1, directoryNames = directoryStrArray });
                            }
                        }
                    }
                }
                return result;
            }
        }
        #endregion
        #region Call Back Handler
        /// <summary>
        /// Only enFileChanged is passed on to FileChanged subscribers. Every event, however,
        /// updates the MoveitDeviceItem path dictionary. Changed and name-too-long events mark the
        /// path as present. Created, removed and any other state take the branch that clears an
        /// existing entry.
        /// </summary>
        void fileWatcher_FileChanged(object sender, FileChangedEventArgs e)
        {
            bool isPathExisting = false;

            switch (e.FileState)
            {
                case NMDevS_EVENT_TYPE.enFileChanged:
                    ReportFileChanged(e);
                    isPathExisting = true;
                    break;
                case NMDevS_EVENT_TYPE.enDirNameTooLong:
                    isPathExisting = true;
                    break;
                case NMDevS_EVENT_TYPE.enFileCreated:
                case NMDevS_EVENT_TYPE.enFileRemoved:
                    isPathExisting = false;
                    break;
            }

            if (isPathExisting)
            {
                // A path that FileExists confirms is keyed by its URI string. Any other path is
                // keyed as a directory: its original string with a trailing "/".
                if (FileExists(new Uri(e.FilePath)))
                {
                    MoveitDeviceItem.UpdatePathDictionary(new Uri(e.FilePath).ToString(), true);
                }
                else
                {
                    MoveitDeviceItem.UpdatePathDictionary(new Uri(e.FilePath).OriginalString + "/", true);
                }
            }
            else
            {
                // Tries the file key first and then the directory key. At most one entry is
                // cleared.
                if (MoveitDeviceItem.IsPathExistInDictionary(new Uri(e.FilePath).ToString()))
                {
                    MoveitDeviceItem.UpdatePathDictionary(new Uri(e.FilePath).ToString(), false);
                }
                else if (MoveitDeviceItem.IsPathExistInDictionary(new Uri(e.FilePath).OriginalString + "/"))
                {
                    MoveitDeviceItem.UpdatePathDictionary(new Uri(e.FilePath).OriginalString + "/", false);
                }
            }
        }

        /// <summary>
        /// A null URI gives false. File URIs are checked on disk through LocalPath. Any other URI
        /// is asked of its connector for basic entry info.
        /// </summary>
        [SuppressMessage(
          "Microsoft.Design",
          "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static bool FileExists(Uri uri)
        {
            if (uri != null)
            {
                try
                {
                    if (uri.IsFile)
                    {
                        return File.Exists(uri.LocalPath);
                    }
                    var entryBasicInfo = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(uri);                    
                    // The actual-file attribute from the connector decides existence here; a
                    // null accessor or any exception counts as not existing.
                    try
                    {
                        return (entryBasicInfo != null) && ((entryBasicInfo.GetAttributes() & (int)NMDevS_DirEntryAttributes.NMDevS_DEA_ActualFile) != 0);
                    }
                    finally
                    {
                        if (entryBasicInfo != null)
                        {
                            // Released in the inner finally, after the return value is computed
                            // and also when GetAttributes throws. The outer catch then traces the
                            // exception.
                            Marshal.ReleaseComObject(entryBasicInfo);
                        }
                    }
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }
            return false;
        }


        /// <summary>
        /// Central handler for watcher events and for the synthetic events built in this class. The
        /// first part changes the list or a device under deviceUpdateLock and records in
        /// isDeviceUpdated whether anything changed. The second part decides which event, if any,
        /// is raised to DeviceChanged subscribers.
        /// </summary>
        void deviceWatcher_DeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            var isDeviceUpdated = false;
            switch (e.DeviceState)
            {
                case NMDevS_EVENT_TYPE.enDeviceLoggedIn:
                    // A device whose DeviceId is "-1" counts as virtual, and virtual inserts skip
                    // UpdateDeviceInfo.
                    bool isVirtual = !String.IsNullOrEmpty(e.DeviceId) && e.DeviceId.Equals("-1");
                    lock (deviceUpdateLock)
                    {
                        isDeviceUpdated = InsertConnectedDevice(e.DeviceUri, isVirtual, e.IsConnectedAtStartup);
                    }
                    break;
                case NMDevS_EVENT_TYPE.enDeviceRemoved:
                    lock (deviceUpdateLock)
                    {
                        isDeviceUpdated = RemoveDisconnectedDevice(e.DeviceUri);
                    }
                    break;
                // Media inserted for a device that is not listed inserts it as non-virtual, the
                // same way a login does.
                case NMDevS_EVENT_TYPE.enDeviceMediaInserted:
                    lock (deviceUpdateLock)
                    {
                        var device = GetDeviceByUri(e.DeviceUri);
                        if (device != null)
                        {
                            device.EvaluateVolumeInfo();
                            isDeviceUpdated = true;
                        }
                        else
                        {
                            isDeviceUpdated = InsertConnectedDevice(e.DeviceUri, false, e.IsConnectedAtStartup);
                        }
                    }
                    break;
                // A name change for a device that is not listed is ignored and not forwarded.
                case NMDevS_EVENT_TYPE.enDeviceNameChanged:
                    lock (deviceUpdateLock)
                    {
                        var device = GetDeviceByUri(e.DeviceUri);
                        if (device != null)
                        {
                            device.EvaluateVolumeInfo();
                            isDeviceUpdated = true;
                        }
                    }
                    break;
                case NMDevS_EVENT_TYPE.enDeviceMediaRemoved:
                    lock (deviceUpdateLock)
                    {
                        var device = GetDeviceByUri(e.DeviceUri);
                        if (device != null)
                        {
                            device.EvaluateVolumeInfo();
                            // A USB device whose last volume is gone is dropped from the list, but
                            // isDeviceUpdated still reports the event as MediaRemoved rather than
                            // as a removal.
                            if (device.IsUSBDevice && (device.VolumeCount <= 0))
                            {
                                RemoveDisconnectedDevice(e.DeviceUri);
                            }
                            isDeviceUpdated = true;
                        }
                    }
                    break;
                default:
                    // An unrecognized state fails a debug assertion and is never forwarded.
                    Trace.Fail("Unknown device event from connector.");
                    break;

            }

            if (isDeviceUpdated)
            {
                if (e.DeviceUri.AbsoluteUri.StartsWith(DCIMFolderName, StringComparison.OrdinalIgnoreCase)
                    && e.DeviceState == NMDevS_EVENT_TYPE.enDeviceLoggedIn)   // Update DCIM root URI
                {
                    DeviceItem dcimDevice = null;
                    lock (devicesLock)
                    {
                        dcimDevice = devices.Where(item => item.IsDigitalCameraDevice && item.CameraDeviceUri == e.DeviceUri).FirstOrDefault();
                    }
                    if (dcimDevice != null)
                    {
                        ReportDeviceChanged(
                            new DeviceChangedEventArgs
                            {
                                DeviceId = dcimDevice.DeviceId,
                                DeviceUri = dcimDevice.DeviceUri,
                                DeviceName = dcimDevice.Name,
                                DeviceState = NMDevS_EVENT_TYPE.enDeviceLoggedIn
                            });
                    }

                }
                else
                {
                    // Dcim events other than a login fall through here and are never forwarded.
                    if (!e.DeviceUri.AbsoluteUri.StartsWith(DCIMFolderName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (e.DeviceState == NMDevS_EVENT_TYPE.enDeviceLoggedIn
                            || e.DeviceState == NMDevS_EVENT_TYPE.enDeviceMediaInserted)
                        {
                            DeviceItem device = GetDeviceByUri(e.DeviceUri);
                            // A non-dcim login or insert is forwarded only if the device is still
                            // listed and has no volumes, is not a camera, or already has its
                            // CameraDeviceItem. For example, a camera with one volume and no
                            // CameraDeviceItem is held back until its dcim URI logs in and the
                            // branch above reports it.
                            if (device != null && (device.VolumeCount == 0 || !device.IsDigitalCameraDevice || device.CameraDeviceItem != null))
                            {
                                ReportDeviceChanged(e);
                            }
                            // Returns so the event is not forwarded a second time below.
                            return;
                        }
                    }

                    if (!e.DeviceUri.AbsoluteUri.StartsWith(DCIMFolderName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Removal, name-change and media-removed events for non-dcim URIs are
                        // forwarded unchanged.
                        ReportDeviceChanged(e);    // Update Orginal Root URI
                    }
                }
            }
        }

        void airBurnServer_DeviceChanged(object sender, AirBurnDeviceChangedEventArgs e)
        {
            // Bypasses deviceWatcher_DeviceChanged and deviceUpdateLock. When both an old device
            // and storage are present, the storage is added to the listed Wi-Fi device, and media
            // inserted is reported only if AddVolume returns true. If the old device's URI is not
            // listed or is not a WifiDeviceItem, nothing else is tried.
            if (e.OldDevice != null && e.Storage != null)
            {
                WifiDeviceItem device = GetDeviceByUri(e.OldDevice.DeviceUri) as WifiDeviceItem;
                if (device != null && device.AddVolume(e.Storage))
                {
                    ReportDeviceChanged(
                        new DeviceChangedEventArgs
                        {
                            DeviceId = device.DeviceId,
                            DeviceUri = device.DeviceUri,
                            DeviceName = device.Name,
                            DeviceState = NMDevS_EVENT_TYPE.enDeviceMediaInserted
                        });
                }
            }
            else if (e.NewDevice != null)
            {
                // A new Wi-Fi device is added directly as a WifiDeviceItem and announced as logged
                // in, with the id, URI and name taken from the item.
                DeviceItem device = new WifiDeviceItem(e.NewDevice);
                lock (devicesLock)
                {
                    devices.Add(device);
                }
                ReportDeviceChanged(
                        new DeviceChangedEventArgs
                        {
                            DeviceId = device.DeviceId,
                            DeviceUri = device.DeviceUri,
                            DeviceName = device.Name,
                            DeviceState = NMDevS_EVENT_TYPE.enDeviceLoggedIn
                        });
            }
            else if (e.OldDevice != null)
            {
                // The device is looked up by the old device URI before removal. One that is no
                // longer listed, as after an eject, was already reported removed.
                DeviceItem device = GetDeviceByUri(e.OldDevice.DeviceUri);
                if (device == null)
                {
                    return;
                }
                lock (devicesLock)
                {
                    // The removal event is built from the listed item, not from the event's old
                    // device.
                    devices.Remove(device);
                }
                ReportDeviceChanged(
                        new DeviceChangedEventArgs
                        {
                            DeviceId = device.DeviceId,
                            DeviceUri = device.DeviceUri,
                            DeviceName = device.Name,
                            DeviceState = NMDevS_EVENT_TYPE.enDeviceRemoved
                        });
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Finalizes an instance of the <see cref="DeviceManager"/> class.
        /// </summary>
        ~DeviceManager()
        {
            // Runs only when Dispose was not called, because Dispose suppresses finalization.
            this.ObjectNotDisposedError();
        }

        /// <summary>
        /// Releases all resources used by this <see cref="DeviceManager"/> object.
        /// </summary>
        public void Dispose()
        {            
            // Only stops the watcher. Connector shutdown is separate, through the static
            // ShutdownConnectors.
            DeviceWatcher.Instance.StopMonitor();
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Splits, drops empty entries, trims each entry and then filters out entries that became
    /// empty. For example, " a ; ;b " split on ';' yields "a" and "b".
    /// </summary>
    static class StringSplitExtensions
    {
        public static string[] SplitEx(this string source, params char[] separator)
        {
            return source.Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => !entry.IsNullOrEmpty()).ToArray();
        }
        /// <summary>
        /// The string-separator overload, used with "||" to split whole rules before the
        /// single-character splits inside each rule.
        /// </summary>
        public static string[] SplitEx(this string source, params string[] separator)
        {
            return source.Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => !entry.IsNullOrEmpty()).ToArray();
        }
    }
}
