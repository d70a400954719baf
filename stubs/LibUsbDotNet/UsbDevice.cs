// Stands in for the LibUsbDotNet package (namespace LibUsbDotNet): the device list and the device
// handle, only the members that src/LibUSB_Device.cs uses, written from its calls. The devices are
// LoopbackDevice stand-ins, since no USB device is attached here.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibUsbDotNet.Main;
using LoopbackUsb;

namespace LibUsbDotNet
{
    // What a "whole" device handle offers (as on Linux libusb): configuration and interfaces.
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    // One entry of UsbDevice.AllDevices: an attached device as it was when the list was taken.
    public class UsbDeviceEntry
    {
        private readonly LoopbackDevice device;
        private readonly int generation;

        internal UsbDeviceEntry(LoopbackDevice device)
        {
            this.device = device;
            generation = device.Generation;
        }

        public string Name { get { return device.Name; } }
        public int Vid { get { return device.Vid; } }
        public int Pid { get { return device.Pid; } }
        public bool IsAlive { get { return device.IsPresent(generation); } }

        // Opens the device this entry names.
        public UsbDevice Device { get { return new UsbDevice(device, generation); } }
    }

    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(string productString) { ProductString = productString; }

        public string ProductString { get; }
    }

    // An open handle to a device.
    public class UsbDevice : IUsbDevice
    {
        private static readonly List<LoopbackDevice> attached = new List<LoopbackDevice>();

        internal readonly LoopbackDevice Loopback;
        private readonly int generation;
        private volatile bool closed;

        internal UsbDevice(LoopbackDevice device, int generation)
        {
            Loopback = device;
            this.generation = generation;
            Info = new UsbDeviceInfo(device.ProductString);
        }

        public static List<UsbDeviceEntry> AllDevices
        {
            get { lock (attached) return attached.Select(d => new UsbDeviceEntry(d)).ToList(); }
        }

        // Null when no attached device has that VID and PID.
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            LoopbackDevice device;
            lock (attached) device = attached.FirstOrDefault(d => d.Vid == finder.Vid && d.Pid == finder.Pid);
            return device == null ? null : new UsbDevice(device, device.Generation);
        }

        // The stand-in keeps no library-wide resources, so there is nothing to free.
        public static void Exit() { }

        internal static void Plug(LoopbackDevice device, bool plugIn)
        {
            lock (attached)
            {
                if (plugIn)
                    attached.Add(device);
                else
                    attached.Remove(device);
            }
        }

        public bool IsOpen { get { return !closed; } }

        public UsbDeviceInfo Info { get; }

        public void Close()
        {
            lock (Loopback.Sync)
            {
                closed = true;
                Monitor.PulseAll(Loopback.Sync);
            }
        }

        // None while the handle is open and its device still plugged in.
        internal ErrorCode State()
        {
            if (closed)
                return ErrorCode.DeviceNotOpen;
            return Loopback.IsPresent(generation) ? ErrorCode.None : ErrorCode.DeviceNotFound;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this, (int)readEndpointID & 0x0F);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this, (int)writeEndpointID & 0x0F);
        }

        // 0 once the device is closed or unplugged.
        public bool GetConfiguration(out byte config)
        {
            lock (Loopback.Sync)
            {
                bool present = State() == ErrorCode.None;
                config = present ? Loopback.Configuration : (byte)0;
                return present;
            }
        }

        public bool SetConfiguration(byte config)
        {
            lock (Loopback.Sync)
            {
                if (State() != ErrorCode.None)
                    return false;
                Loopback.Configuration = config;
                return true;
            }
        }

        public bool ClaimInterface(int interfaceID) { return State() == ErrorCode.None; }

        public bool ReleaseInterface(int interfaceID) { return State() == ErrorCode.None; }
    }
}
