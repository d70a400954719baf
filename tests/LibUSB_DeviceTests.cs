/*
 * Tests LibUSB_Device against LoopbackDevice instances that each test attaches itself. The tests
 * cover the device list, lookup by name, opening and closing, reconnection, and transfers on two
 * endpoint pairs, including reception on a background thread or through an event. xUnit builds a
 * new class instance for every test, so each test gets a fresh usb object and an empty devices
 * list. Dispose then closes the device and detaches every loopback the test added. The shared
 * helpers write numbered byte blocks, poll for a condition, and read data back on the main pair;
 * most tests must open a device before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LibUSB_Dll;
using LibUsbDotNet.Main;
using LoopbackUsb;
using Xunit;

// The device list is shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibUSB_DeviceTests : IDisposable
{
    /// <summary>
    /// The object under test; its open device and any running reader persist across calls within
    /// one test only.
    /// </summary>
    private readonly LibUSB_Device usb = new LibUSB_Device();
    /// <summary>
    /// Every loopback a test attaches, kept so Dispose can detach all of them, including ones the
    /// test itself already detached.
    /// </summary>
    private readonly List<LoopbackDevice> devices = new List<LoopbackDevice>();

    private LoopbackDevice Attach(string name, int vid, int pid)
    {
        // The product string is the name plus " product", which the tests compare against, for
        // example "Dev product".
        LoopbackDevice device = new LoopbackDevice(name, vid, pid, name + " product");
        device.Attach();
        devices.Add(device);
        return device;
    }

    public void Dispose()
    {
        // Closes the device before its loopbacks are detached, so no transfer or reader is still
        // tied to them.
        usb.CloseDevice();
        foreach (LoopbackDevice device in devices)
            device.Detach();
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls up to 500 times with 10 ms pauses, about 5 seconds in all.
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        // Checks once more after the loop, so a condition that never came true fails the test
        // instead of passing silently.
        Assert.True(condition());
    }

    private static byte[] Block(int length, byte first)
    {
        // Consecutive values from first, e.g. Block(5, 200) gives 200..204; in the default
        // unchecked context values past 255 wrap to 0.
        return Enumerable.Range(first, length).Select(b => (byte)b).ToArray();
    }

    private void Write(byte[] data)
    {
        int written;
        // Every write must finish within 1000 ms and report the full length as written.
        Assert.Equal(ErrorCode.None, usb.WriteData(data, 1000, out written));
        Assert.Equal(data.Length, written);
    }

    // Writes two blocks on the main pair and returns them as one.
    private byte[] WriteTwoBlocks(int firstLength, int secondLength)
    {
        // The second block starts at 100 so both blocks stay distinguishable: WriteTwoBlocks(10,
        // 40) sends 1..10 and then 100..139, 50 bytes in all.
        byte[] first = Block(firstLength, 1), second = Block(secondLength, 100);
        Write(first);
        Write(second);
        return first.Concat(second).ToArray();
    }

    private static void AssertDrained(byte[] sent, byte[] received, int length)
    {
        // Checks the reported length first, then compares only that many bytes, since the
        // receiving buffer may be larger than what was sent.
        Assert.Equal(sent.Length, length);
        Assert.Equal(sent, received.Take(length));
    }

    // Reads one block back on the main pair, so the data was still waiting on the endpoint.
    private void AssertReadsBack(byte[] data)
    {
        byte[] buffer = new byte[data.Length];
        int read;
        Assert.Equal(ErrorCode.None, usb.ReadData(buffer, 1000, out read));
        // Only the bytes actually read are compared, so a short read fails on the differing
        // length.
        Assert.Equal(data, buffer.Take(read));
    }

    [Fact]
    public void ListsAttachedDevices()
    {
        Attach("First", 0x1111, 0x0001);
        LoopbackDevice second = Attach("Second", 0x2222, 0x0002);

        // Indices follow attach order from zero, so index 1 is the device named Second.
        Assert.Equal(2, usb.InfoCountDevice());
        Assert.Equal("Second", usb.InfoNameDevice(1));
        Assert.Equal(0x2222, usb.InfoVIDDevice(1));
        Assert.Equal(0x0002, usb.InfoPIDDevice(1));
        Assert.True(usb.InfoIsAliveDevice(1));
        Assert.Equal("Second product", usb.DeviceInfProductString(1));

        second.Detach();
        // The count drops as soon as the device is detached, without reopening anything.
        Assert.Equal(1, usb.InfoCountDevice());
    }

    [Fact]
    public void FindsVidAndPidByName()
    {
        Attach("Twin", 0x0101, 0x0201);
        Attach("Other", 0x0102, 0x0202);
        Attach("Twin", 0x0103, 0x0203);

        // Results have three slots filled from the front in attach order, skipping Other; unused
        // slots stay 0.
        Assert.Equal(new[] { 0x0101, 0x0103, 0 }, usb.FindVidDeviceByName("Twin"));
        Assert.Equal(new[] { 0x0201, 0x0203, 0 }, usb.FindPidDeviceByName("Twin"));
        int[] vids = new int[3], pids = new int[3];
        // The caller's arrays are filled in place rather than returned.
        usb.FindVidPidDeviceByName("Twin", vids, pids);
        Assert.Equal(new[] { 0x0101, 0x0103, 0 }, vids);
        Assert.Equal(new[] { 0x0201, 0x0203, 0 }, pids);

        // A name that matches nothing.
        Assert.Equal(new[] { 0, 0, 0 }, usb.FindVidDeviceByName("Missing"));
        Assert.Equal(new[] { 0, 0, 0 }, usb.FindPidDeviceByName("Missing"));
    }

    [Fact]
    public void OpensByVidPidByNameAndWithEndpoints()
    {
        Attach("Dev", 0x1234, 0x5678);

        Assert.True(usb.OpenDevice(0x1234, 0x5678));
        Assert.Equal("Dev product", usb.DeviceProductString());
        usb.CloseDevice();

        Assert.True(usb.OpenDevice("Dev"));
        Assert.Equal("Dev product", usb.DeviceProductString());
        usb.CloseDevice();

        // The main pair is then endpoint 2: what is written there comes back there only.
        Assert.True(usb.OpenDevice(0x1234, 0x5678, ReadEndpointID.Ep02, WriteEndpointID.Ep02));
        // A second reader on endpoint 1 gets nothing within 50 ms, and the same data is then still
        // read back on the main pair.
        usb.CreateReader2(ReadEndpointID.Ep01);
        byte[] data = Block(5, 1);
        Write(data);
        int read;
        Assert.Equal(ErrorCode.IoTimedOut, usb.ReadData2(new byte[5], 50, out read));
        AssertReadsBack(data);
    }

    [Fact]
    public void OpenFailsForADeviceThatIsNotAttached()
    {
        Attach("Dev", 0x1234, 0x5678);

        // Only the PID differs from the attached device, and every overload must refuse it.
        Assert.False(usb.OpenDevice(0x1234, 0x9999));
        Assert.False(usb.OpenDevice(0x1234, 0x9999, ReadEndpointID.Ep01, WriteEndpointID.Ep01));
        Assert.False(usb.OpenDevice("Missing"));
        Assert.False(usb.StatusDevice("Missing", false));
        Assert.False(usb.StatusDevice(0x1234, 0x9999, false));
    }

    [Fact]
    public void StatusDeviceOpensKeepsAndClosesTheDevice()
    {
        LoopbackDevice device = Attach("Dev", 0x1234, 0x5678);

        // With false, StatusDevice opens the device, as the product string read right after shows;
        // with true it checks the open device and returns false once it is gone, leaving it
        // closed.
        Assert.True(usb.StatusDevice("Dev", false));
        Assert.Equal("Dev product", usb.DeviceProductString());
        Assert.True(usb.StatusDevice("Dev", true));
        device.Detach();
        Assert.False(usb.StatusDevice("Dev", true));
        AssertClosed();

        // Reattaching the same loopback lets the VID/PID overload open it again.
        device.Attach();
        Assert.True(usb.StatusDevice(0x1234, 0x5678, false));
        AssertReadsBackAfterWrite();
        Assert.True(usb.StatusDevice(0x1234, 0x5678, true));
        device.Detach();
        Assert.False(usb.StatusDevice(0x1234, 0x5678, true));
        AssertClosed();
    }

    // Data written after a stop stays on the endpoint.
    private void AssertNoLongerReceived()
    {
        // A block from 200 cannot be mistaken for earlier data; the 300 ms pause gives a stopped
        // reader time to take it if it were still running, and the byte count must read 0.
        byte[] late = Block(5, 200);
        Write(late);
        Thread.Sleep(300);
        Assert.Equal(0, usb.GetThreadBytesRead);
        AssertReadsBack(late);
    }

    private void AssertClosed()
    {
        int written;
        // DeviceNotOpen from WriteData is how these tests detect a closed device.
        Assert.Equal(ErrorCode.DeviceNotOpen, usb.WriteData(Block(3, 1), 100, out written));
    }

    private void AssertReadsBackAfterWrite()
    {
        byte[] data = Block(4, 7);
        Write(data);
        AssertReadsBack(data);
    }

    [Fact]
    public void ConnectStatusAndReConnectFollowDetachAndAttach()
    {
        // No device opened yet.
        Assert.False(usb.ConnectStatus("Dev"));
        Assert.False(usb.ReConnectDevice("Dev"));

        LoopbackDevice device = Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));
        Assert.True(usb.ConnectStatus("Dev"));
        Assert.True(usb.ConnectStatus(0x1234, 0x5678));
        // Reconnecting a device that is still connected succeeds.
        Assert.True(usb.ReConnectDevice("Dev"));

        device.Detach();
        Assert.False(usb.ConnectStatus("Dev"));
        Assert.False(usb.ConnectStatus(0x1234, 0x5678));
        Assert.False(usb.ReConnectDevice("Dev"));
        Assert.False(usb.ReConnectDevice(0x1234, 0x5678));

        device.Attach();
        Assert.True(usb.ReConnectDevice("Dev"));
        Assert.True(usb.ConnectStatus("Dev"));
        AssertReadsBackAfterWrite();

        // After detaching and attaching again, ConnectStatus reports false until ReConnectDevice
        // runs, even though the device is back.
        device.Detach();
        device.Attach();
        Assert.False(usb.ConnectStatus(0x1234, 0x5678));
        Assert.True(usb.ReConnectDevice(0x1234, 0x5678));
        Assert.True(usb.ConnectStatus(0x1234, 0x5678));
        AssertReadsBackAfterWrite();
    }

    [Fact]
    public void CloseDeviceEndsTransfers()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));

        usb.CloseDevice();
        AssertClosed();
        Assert.False(usb.ConnectStatus("Dev"));
        // A second close on an already closed device must not throw.
        usb.CloseDevice();
    }

    [Fact]
    public void WritesAndReadsTheMainPair()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));
        // Eight bytes, 10..17, are read back in three pieces by the three ReadData overloads.
        Write(Block(8, 10));

        byte[] buffer = new byte[4];
        int read;
        Assert.Equal(ErrorCode.None, usb.ReadData(buffer, 1000, out read));
        Assert.Equal(new byte[] { 10, 11, 12, 13 }, buffer);

        buffer = new byte[4];
        // Offset 2 and count 2 place 14 and 15 at the end of the buffer and leave its first two
        // bytes at 0.
        Assert.Equal(ErrorCode.None, usb.ReadData(buffer, 2, 2, 1000, out read));
        Assert.Equal(new byte[] { 0, 0, 14, 15 }, buffer);

        IntPtr native = Marshal.AllocHGlobal(4);
        try
        {
            // Asks for 3 bytes at offset 1, but only 16 and 17 remain, so read is 2.
            Assert.Equal(ErrorCode.None, usb.ReadData(native, 1, 3, 1000, out read));
            Assert.Equal(2, read);
            Assert.Equal(16, Marshal.ReadByte(native, 1));
            Assert.Equal(17, Marshal.ReadByte(native, 2));
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }

        Write(Block(3, 1));
        // The flush discards the 3 waiting bytes, so the next read times out with 0 bytes read.
        usb.ReaderReadFlush();
        Assert.Equal(ErrorCode.IoTimedOut, usb.ReadData(new byte[3], 50, out read));
        Assert.Equal(0, read);
    }

    [Fact]
    public void WritesAndReadsTheSecondPair()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));
        // Both second endpoints use endpoint 2; data written there must not reach the main reader.
        usb.CreateReader2(ReadEndpointID.Ep02);
        usb.CreateWriter2(WriteEndpointID.Ep02);

        byte[] data = Block(6, 20), buffer = new byte[6];
        int written, read;
        Assert.Equal(ErrorCode.None, usb.WriteData2(data, 1000, out written));
        Assert.Equal(6, written);
        Assert.Equal(ErrorCode.IoTimedOut, usb.ReadData(new byte[6], 50, out read));
        Assert.Equal(ErrorCode.None, usb.ReadData2(buffer, 1000, out read));
        Assert.Equal(data, buffer);
    }

    [Fact]
    public void ReceivesThroughTheDataReceivedEvent()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));
        Write(Block(3, 99));  // stale: MyDataReceived drops it

        // The handler is set up and configured before it is enabled; 50 bytes are sent although
        // SetMySizeBuff is 16, and all of them are still expected in GetMyBuffer1.
        usb.MyDataReceived();
        usb.SetMySizeBuff = 16;
        usb.MyReadThreadPriority = ThreadPriority.AboveNormal;
        usb.MyDataReceivedEnabled = true;
        byte[] sent = WriteTwoBlocks(10, 40);
        WaitFor(() => usb.GetThreadBytesRead == sent.Length);

        int length;
        byte[] received = usb.GetMyBuffer1(out length);
        AssertDrained(sent, received, length);

        // After the stop, data written later is not counted and stays on the endpoint.
        usb.MyDataReceivedStop();
        AssertNoLongerReceived();
    }

    [Fact]
    public void ReadsOnABackgroundThread()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));

        // The 1024-byte buffer holds the 110 bytes written next.
        usb.SetSizeThreadBuffer = 1024;
        usb.StartThreadRead(64, 100);
        byte[] sent = WriteTwoBlocks(10, 100);
        WaitFor(() => usb.GetThreadBytesRead == sent.Length);
        // The thread buffer and GetMyBuffer1 are both expected to hold the same 110 bytes.
        AssertDrained(sent, usb.GetThreadReadBuffer, sent.Length);

        int length;
        byte[] received = usb.GetMyBuffer1(out length);
        AssertDrained(sent, received, length);

        usb.StopThreadRead();
        Thread.Sleep(300);  // the read under way ends within its timeout
        AssertNoLongerReceived();
    }

    [Fact]
    public void DrainsTheSingleBuffer()
    {
        Attach("Dev", 0x1234, 0x5678);
        Assert.True(usb.OpenDevice("Dev"));

        // Passing true selects the single buffer, counted by GetBytesAvailable rather than
        // GetThreadBytesRead.
        usb.MyDataReceived(true);
        usb.MyDataReceivedEnabled = true;
        byte[] sent = WriteTwoBlocks(10, 30);
        WaitFor(() => usb.GetBytesAvailable == sent.Length);

        int length;
        byte[] received = usb.GetMyBuffer(out length);
        AssertDrained(sent, received, length);
        // GetMyBuffer drains that buffer, so the count returns to 0.
        Assert.Equal(0, usb.GetBytesAvailable);

        // After the stop only the two-buffer handler subscribed next gets data.
        usb.MyDataReceivedStop();
        usb.MyDataReceived();
        usb.MyDataReceivedEnabled = true;
        Write(Block(5, 200));
        WaitFor(() => usb.GetThreadBytesRead == 5);
        // The single buffer stays empty while the newly subscribed handler counts the 5 bytes.
        Assert.Equal(0, usb.GetBytesAvailable);
        usb.MyDataReceivedStop();
    }
}
