// Stands in for a physical USB device: a loopback device. What the host writes to its OUT endpoint n
// comes back on its IN endpoint n. Attach() plugs it into the list that UsbDevice.AllDevices reads,
// Detach() unplugs it; handles opened before a detach behave as an unplugged device's from then on.
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet;

namespace LoopbackUsb
{
    public class LoopbackDevice
    {
        // Guards every field below; readers wait on it for data.
        internal readonly object Sync = new object();
        private readonly Dictionary<int, List<byte>> inEndpoints = new Dictionary<int, List<byte>>();
        private bool attached;
        private int generation;  // counts attaches, so a handle from before an unplug stays unplugged
        internal byte Configuration;

        public LoopbackDevice(string name, int vid, int pid, string productString)
        {
            Name = name;
            Vid = vid;
            Pid = pid;
            ProductString = productString;
        }

        public string Name { get; }
        public int Vid { get; }
        public int Pid { get; }
        public string ProductString { get; }

        internal int Generation
        {
            get { lock (Sync) return generation; }
        }

        public void Attach()
        {
            lock (Sync)
            {
                if (attached)
                    return;
                attached = true;
                generation++;
            }
            UsbDevice.Plug(this, true);
        }

        public void Detach()
        {
            UsbDevice.Plug(this, false);
            lock (Sync)
            {
                attached = false;
                Configuration = 0;
                inEndpoints.Clear();
                Monitor.PulseAll(Sync);
            }
        }

        internal bool IsPresent(int handleGeneration)
        {
            lock (Sync) return attached && generation == handleGeneration;
        }

        // An OUT transfer: the data is looped back to the IN endpoint of the same number.
        internal void Receive(int endpoint, byte[] data)
        {
            lock (Sync)
            {
                InEndpoint(endpoint).AddRange(data);
                Monitor.PulseAll(Sync);
            }
        }

        // An IN transfer: takes up to count bytes of what the IN endpoint holds.
        internal int Send(int endpoint, byte[] buffer, int offset, int count)
        {
            lock (Sync)
            {
                List<byte> data = InEndpoint(endpoint);
                int length = System.Math.Min(count, data.Count);
                data.CopyTo(0, buffer, offset, length);
                data.RemoveRange(0, length);
                return length;
            }
        }

        internal void Flush(int endpoint)
        {
            lock (Sync) InEndpoint(endpoint).Clear();
        }

        private List<byte> InEndpoint(int endpoint)
        {
            List<byte> data;
            if (!inEndpoints.TryGetValue(endpoint, out data))
                inEndpoints[endpoint] = data = new List<byte>();
            return data;
        }
    }
}
