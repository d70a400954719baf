// Stands in for the LibUsbDotNet package (namespace LibUsbDotNet): the bulk endpoint reader and
// writer, only the members that src/LibUSB_Device.cs uses, written from its calls.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbEndpointWriter
    {
        private readonly UsbDevice device;
        private readonly int endpoint;

        internal UsbEndpointWriter(UsbDevice device, int endpoint)
        {
            this.device = device;
            this.endpoint = endpoint;
        }

        // The loopback device takes every byte at once, so the timeout is never reached.
        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            lock (device.Loopback.Sync)
            {
                ErrorCode state = device.State();
                if (state != ErrorCode.None)
                    return state;
                device.Loopback.Receive(endpoint, buffer);
            }
            transferLength = buffer.Length;
            return ErrorCode.None;
        }
    }

    public class UsbEndpointReader
    {
        // How long each read of the DataReceived thread waits, so that a stop is seen soon.
        private const int ThreadReadTimeout = 100;

        private readonly UsbDevice device;
        private readonly int endpoint;
        private Thread readThread;
        private volatile bool readThreadRun;

        internal UsbEndpointReader(UsbDevice device, int endpoint)
        {
            this.device = device;
            this.endpoint = endpoint;
        }

        // Bytes asked for by each read of the DataReceived thread.
        public int ReadBufferSize { get; set; } = 4096;

        public ThreadPriority ReadThreadPriority { get; set; } = ThreadPriority.Normal;

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        // True starts a thread that raises DataReceived for every non-empty read; false stops it.
        public bool DataReceivedEnabled
        {
            set
            {
                bool running = readThread != null && readThread.IsAlive;
                if (value == running)
                    return;
                readThreadRun = value;
                if (value)
                {
                    readThread = new Thread(ReadThread) { IsBackground = true, Priority = ReadThreadPriority };
                    readThread.Start();
                }
                else if (Thread.CurrentThread != readThread)
                    readThread.Join();
            }
        }

        private void ReadThread()
        {
            while (readThreadRun)
            {
                byte[] buffer = new byte[ReadBufferSize];
                int count;
                ErrorCode error = Read(buffer, 0, buffer.Length, ThreadReadTimeout, out count);
                if (error != ErrorCode.None && error != ErrorCode.IoTimedOut)
                    return;  // closed or unplugged
                EventHandler<EndpointDataEventArgs> handler = DataReceived;
                if (count > 0 && handler != null)
                    handler(this, new EndpointDataEventArgs(buffer, count));
            }
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return Read(buffer, 0, buffer.Length, timeout, out transferLength);
        }

        // Waits up to timeout milliseconds (0: without limit) for data, then takes up to count bytes.
        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            Stopwatch waited = Stopwatch.StartNew();
            lock (device.Loopback.Sync)
            {
                while (true)
                {
                    ErrorCode state = device.State();
                    if (state != ErrorCode.None)
                        return state;
                    transferLength = device.Loopback.Send(endpoint, buffer, offset, count);
                    if (transferLength > 0)
                        return ErrorCode.None;
                    if (timeout == 0)
                        Monitor.Wait(device.Loopback.Sync);
                    else
                    {
                        long left = timeout - waited.ElapsedMilliseconds;
                        if (left <= 0)
                            return ErrorCode.IoTimedOut;
                        Monitor.Wait(device.Loopback.Sync, (int)left);
                    }
                }
            }
        }

        public ErrorCode Read(IntPtr buffer, int offset, int count, int timeout, out int transferLength)
        {
            byte[] data = new byte[count];
            ErrorCode error = Read(data, 0, count, timeout, out transferLength);
            Marshal.Copy(data, 0, buffer + offset, transferLength);
            return error;
        }

        // Drops what the IN endpoint holds.
        public void Flush()
        {
            device.Loopback.Flush(endpoint);
        }

        public void ReadFlush()
        {
            Flush();
        }
    }
}
