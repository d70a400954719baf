// Stands in for the LibUsbDotNet package (namespace LibUsbDotNet.Main): only the members that
// src/LibUSB_Device.cs uses, written from its calls.
using System;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        DeviceNotOpen,  // the handle was closed
        DeviceNotFound  // the device was unplugged
    }

    // IN endpoint addresses: the endpoint number with the direction bit set.
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82
    }

    // OUT endpoint addresses: the endpoint number alone.
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
        Ep02 = 0x02
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }
        public int Pid { get; }
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; }
        public int Count { get; }
    }
}
