/*
 * Two view-model contracts: a holder of the current device item that raises an event when it
 * changes, and the item itself, exposing its identifier and device.
 */
using System;
using System.Windows;

namespace Ellemex.DeviceManagerLibrary
{
    public interface IDeviceInfoViewModel
    {
        event System.EventHandler CurrentDeviceItemChanged;
        IDeviceItemViewModel CurrentDeviceItemViewModel { get; }
    }

    public interface IDeviceItemViewModel
    {
        string DeviceId { get; }
        DeviceItem Device { get; }
    }
}
