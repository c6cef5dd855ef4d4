using System;
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.DeviceManagerLibrary
{
    //keep in sync with native nmdevice
    /// <summary>
    /// Different Device Type supported in EllemexApps.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// unknown device type
        /// </summary>
        Unknown,
        /// <summary>
        /// RIM Device, e.g. Blackberry
        /// </summary>
        Rim,
        /// <summary>
        /// Nokia Device
        /// </summary>
        Nokia,
        /// <summary>
        /// SE Phone
        /// </summary>
        SEPhone,
        /// <summary>
        /// PSP Device
        /// </summary>
        PSP,
        /// <summary>
        /// PMP Device
        /// </summary>
        PortableMediaPlayer,
        /// <summary>
        /// PDA
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pda")]
        Pda,
        /// <summary>
        /// Hardisk, USB Stick, etc...
        /// </summary>
        MassStorage,
        /// <summary>
        /// Digital Camera
        /// </summary>
        DigitalCamera,
        /// <summary>
        /// Camcorder
        /// </summary>
        Camcorder,
        /// <summary>
        /// Cd
        /// </summary>
        CD,
        /// <summary>
        /// Apple Device
        /// </summary>
        AppleDevice,
        /// <summary>
        /// IPhone
        /// </summary>
        IPhone,


        /// <summary>
        /// IPod
        /// </summary>
        IPod,
        /// <summary>
        /// Wifi Device, e.g. PS3, Samsung
        /// </summary>
        WifiDevice,
        /// <summary>
        /// Data Disc
        /// </summary>
        DataDisc,
        /// <summary>
        /// CloudStorage
        /// </summary>
        CloudStorage,
        /// <summary>
        /// PCStorage
        /// </summary>
        PCStorage,
        /// <summary>
        /// UPnP
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn"), SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
        UPnP,
    }
}
