// Attaches a loopback stand-in device, lists the attached devices, opens the device by name,
// writes the text given on the command line, reads it back and prints it.
using System;
using System.Text;
using LibUSB_Dll;
using LibUsbDotNet.Main;
using LoopbackUsb;

class Program
{
    static int Main(string[] args)
    {
        new LoopbackDevice("Loopback", 0x1234, 0x5678, "Loopback stand-in device").Attach();

        LibUSB_Device usb = new LibUSB_Device();
        int count = usb.InfoCountDevice();
        Console.WriteLine("Devices: " + count);
        for (int i = 0; i < count; i++)
            Console.WriteLine("  {0}  VID {1:X4}  PID {2:X4}", usb.InfoNameDevice(i), usb.InfoVIDDevice(i), usb.InfoPIDDevice(i));

        if (!usb.OpenDevice("Loopback"))
        {
            Console.WriteLine("Could not open the device");
            return 1;
        }
        byte[] sent = Encoding.UTF8.GetBytes(args.Length > 0 ? string.Join(" ", args) : "hello");
        int written, read;
        ErrorCode error = usb.WriteData(sent, 1000, out written);
        Console.WriteLine("Wrote {0} bytes: {1}", written, error);

        byte[] received = new byte[sent.Length];
        error = usb.ReadData(received, 1000, out read);
        Console.WriteLine("Read {0} bytes: {1}", read, error);
        Console.WriteLine(Encoding.UTF8.GetString(received, 0, read));

        usb.CloseDevice();
        return error == ErrorCode.None ? 0 : 1;
    }
}
