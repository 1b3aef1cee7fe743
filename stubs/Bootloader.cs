// Stand-in for the controller's bootloader, a device these machines lack. It answers the update
// protocol laid out at the top of src/FendevikProtocol.cs on a serial line, with its flash of
// 528-byte pages held in memory, and prints one line per command.
// Start: Bootloader PORT [bootloader version, e.g. 1.5.1.0] [controller address]
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

static class Bootloader
{
    const byte START = 0xA5, ASK = 0x06, NACK = 0x15;
    const uint PAGE_SIZE = 528, PAGE_COUNT = 4096, ERASE_DELAY = 1500, FIRMWARE_VERSION = 0x01000000;
    static readonly string[] Names = { "", "GetVersion", "FlashGetInfo", "GetDelayEraseFirmwareFlash", "FlashGetPageInfo",
        "FlashEraseFirmware", "FlashVerifyEraseFirmware", "FlashBufferSet", "FlashBufferGet", "FlashBufferRead",
        "FlashBufferWrite", "ChangeSpeed", "StartUpdateFirmware", "RebootAddress" };
    static SerialPort port;
    static byte[][] pages = new byte[PAGE_COUNT][];
    static byte[] buffer = new byte[PAGE_SIZE];
    static uint resetSource = 0x0C000000;

    static void Main(string[] args)
    {
        Version version = Version.Parse(args.Length > 1 ? args[1] : "1.5.1.0");
        uint bootloader = (uint)(version.Major << 24 | version.Minor << 16 | version.Build << 8 | version.Revision);
        uint address = args.Length > 2 ? uint.Parse(args[2]) : 1;
        for (int i = 0; i < PAGE_COUNT; i++)
            pages[i] = Enumerable.Repeat((byte)0xFF, (int)PAGE_SIZE).ToArray();
        port = new SerialPort(args[0], 9600);
        port.Open();
        Console.WriteLine("Bootloader {0}, address {1}, on {2}", version, address, args[0]);
        while (true)
        {
            if (port.ReadByte() != START)
                continue;
            byte[] head = { START, Read(1)[0], 0, 0 };
            Read(2).CopyTo(head, 2);
            byte[] request = Read(head[2] | head[3] << 8);
            byte command = head[1];
            if (Read(1)[0] != (byte)(head.Sum(b => (int)b) + request.Sum(b => (int)b)) || command >= Names.Length)
            {
                Console.WriteLine("Bad frame {0:X2}", command);
                continue;
            }
            uint first = request.Length >= 4 ? BitConverter.ToUInt32(request, 0) : 0;
            uint second = request.Length >= 8 ? BitConverter.ToUInt32(request, 4) : 0;
            byte status = ASK;
            byte[] reply = new byte[0];
            string detail = "";
            switch (command)
            {
                case 0x01:
                    reply = Numbers(bootloader, 0x01000002, bootloader >= 0x01050100 ? PAGE_SIZE : 64, FIRMWARE_VERSION, ~FIRMWARE_VERSION, resetSource);
                    break;
                case 0x02:
                    reply = new byte[] { 0, 0x1F, 0x26, 0x00 };
                    break;
                case 0x03:
                    reply = Numbers(ERASE_DELAY);
                    break;
                case 0x04:
                    reply = Numbers(PAGE_SIZE, PAGE_COUNT);
                    break;
                case 0x05:
                    Thread.Sleep((int)ERASE_DELAY);
                    foreach (byte[] page in pages)
                        for (int i = 0; i < page.Length; i++)
                            page[i] = 0xFF;
                    reply = Numbers(0);
                    break;
                case 0x06:
                    reply = Numbers(pages.All(page => page.All(b => b == 0xFF)) ? 0u : 1u);
                    break;
                case 0x07:
                case 0x08:
                    detail = first + " " + second;
                    if (first + second > PAGE_SIZE || (command == 0x07 && request.Length != 8 + second))
                        status = NACK;
                    else if (command == 0x07)
                        Array.Copy(request, 8, buffer, first, second);
                    else
                        reply = buffer.Skip((int)first).Take((int)second).ToArray();
                    break;
                case 0x09:
                case 0x0A:
                    detail = first.ToString();
                    reply = Numbers(first < PAGE_COUNT ? 0u : 1u);
                    if (first < PAGE_COUNT && command == 0x09)
                        pages[first].CopyTo(buffer, 0);
                    else if (first < PAGE_COUNT)
                    {
                        buffer.CopyTo(pages[first], 0);
                        detail += " " + Hex(buffer);
                    }
                    break;
                case 0x0C:
                    detail = "header " + Hex(pages[0]) + " pages " + pages.Skip(1).Count(page => page.Any(b => b != 0xFF));
                    break;
                case 0x0D:
                    detail = first.ToString();
                    status = first == address ? ASK : NACK;
                    break;
            }
            Console.WriteLine("{0} {1} -> {2}", Names[command], detail, status == ASK ? "ASK" : "NACK");
            Reply(command, status, reply);
            if (command == 0x0B)
                port.BaudRate = 115200;
            if (command == 0x0D && status == ASK)
            {
                port.BaudRate = 9600;
                buffer = new byte[PAGE_SIZE];
                resetSource = 0x10000000;
            }
        }
    }

    static byte[] Read(int count)
    {
        byte[] data = new byte[count];
        for (int done = 0; done < count; )
            done += port.Read(data, done, count - done);
        return data;
    }

    static byte[] Numbers(params uint[] values)
    {
        return values.SelectMany(BitConverter.GetBytes).ToArray();
    }

    static string Hex(byte[] data)
    {
        return BitConverter.ToString(data).Replace("-", "");
    }

    static void Reply(byte command, byte status, byte[] payload)
    {
        byte[] frame = new byte[] { START, command, status, (byte)payload.Length, (byte)(payload.Length >> 8) }.Concat(payload).ToArray();
        frame = frame.Concat(new[] { (byte)frame.Sum(b => (int)b) }).ToArray();
        port.Write(frame, 0, frame.Length);
    }
}
