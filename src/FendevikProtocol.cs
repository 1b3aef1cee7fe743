using System;
using System.IO.Ports;
namespace FirmwareUpdate
{
    // Frames on the line (numbers are little-endian, UInt32 unless said otherwise):
    //   request: 0xA5, command, payload length (2 bytes), payload, checksum
    //   reply:   0xA5, command, status (ASK 0x06 or NACK 0x15), payload length (2 bytes), payload, checksum
    //   checksum: low byte of the sum of every byte before it. Bytes between frames are skipped.
    // Commands: code name (request payload -> reply payload):
    //   0x01 GetVersion (-> VersionBootloader, TypeController, MaxSizeFlashBlock, VersionFirmware, VersionFirmware2, ResetSource)
    //   0x02 FlashGetInfo (-> State, JEDEC, ChipID1, ChipID2: a byte each)
    //   0x03 GetDelayEraseFirmwareFlash (-> delay in ms)
    //   0x04 FlashGetPageInfo (-> page size, page count)
    //   0x05 FlashEraseFirmware, 0x06 FlashVerifyEraseFirmware (-> result, 0 is success)
    //   0x07 FlashBufferSet (offset, count, count bytes -> nothing)
    //   0x08 FlashBufferGet (offset, count -> count bytes)
    //   0x09 FlashBufferRead page to buffer, 0x0A FlashBufferWrite buffer to page (page -> result, 0 is success)
    //   0x0B ChangeSpeed to 115200 after the reply, 0x0C StartUpdateFirmware (-> nothing)
    //   0x0D RebootAddress (address -> nothing)
    class FendevikProtocol
    {
        public const byte ASK = 0x06;
        private const byte START = 0xA5;
        private const int TIMEOUT_WRITE = 1000;

        public ComPort _comPort;
        public ComPortSetup _setup;

        public FendevikProtocol(ComPort comPort, ComPortSetup setup)
        {
            _comPort = comPort;
            _setup = setup;
        }

        private static byte Checksum(byte[] data, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++)
                sum += data[i];
            return sum;
        }

        private static byte[] Numbers(params UInt32[] values)
        {
            byte[] bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(bytes, i * 4);
            return bytes;
        }

        /// <summary>
        /// Sends one request and reads its reply; the reply payload is copied into reply at
        /// offset, as far as it fits. Returns the reply status.
        /// </summary>
        private byte Command(byte command, byte[] request, byte[] reply, int offset = 0)
        {
            byte[] frame = new byte[request.Length + 5];
            frame[0] = START;
            frame[1] = command;
            frame[2] = (byte)request.Length;
            frame[3] = (byte)(request.Length >> 8);
            request.CopyTo(frame, 4);
            frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            _comPort.DiscardInBuffer();
            _comPort.Write(frame, frame.Length, TIMEOUT_WRITE);

            byte[] head = _comPort.Read(5, _setup._timeoutRead);
            if (head[0] != START || head[1] != command)
            {
                throw new FendevikProtocolException(String.Format("Неверный ответ на команду {0:X2}", command));
            }
            byte[] payload = _comPort.Read((head[3] | head[4] << 8) + 1, _setup._timeoutRead);
            if (payload[payload.Length - 1] != (byte)(Checksum(head, 5) + Checksum(payload, payload.Length - 1)))
            {
                throw new FendevikProtocolException(String.Format("Неверная контрольная сумма ответа на команду {0:X2}", command));
            }
            Array.Copy(payload, 0, reply, offset, Math.Min(payload.Length - 1, reply.Length - offset));
            return head[2];
        }

        private byte CommandResult(byte command, byte[] request, out int result)
        {
            byte[] reply = new byte[4];
            byte status = Command(command, request, reply);
            result = BitConverter.ToInt32(reply, 0);
            return status;
        }

        public byte CmdGetVersion(out FendevikFirmwareInfo info)
        {
            byte[] reply = new byte[24];
            byte status = Command(0x01, new byte[0], reply);
            info = new FendevikFirmwareInfo
            {
                VersionBootloader = BitConverter.ToUInt32(reply, 0),
                TypeController = BitConverter.ToUInt32(reply, 4),
                MaxSizeFlashBlock = BitConverter.ToUInt32(reply, 8),
                VersionFirmware = BitConverter.ToUInt32(reply, 12),
                VersionFirmware2 = BitConverter.ToUInt32(reply, 16),
                ResetSource = BitConverter.ToUInt32(reply, 20)
            };
            return status;
        }

        public byte CmdFlashGetInfo(out CFlashInfo info)
        {
            byte[] reply = new byte[4];
            byte status = Command(0x02, new byte[0], reply);
            info = new CFlashInfo { State = reply[0], JEDEC = reply[1], ChipID1 = reply[2], ChipID2 = reply[3] };
            return status;
        }

        public byte CmdGetDelayEraseFirmwareFlash(out int delay)
        {
            return CommandResult(0x03, new byte[0], out delay);
        }

        public byte CmdFlashGetPageInfo(out UInt32 pageSize, out UInt32 pageCount)
        {
            byte[] reply = new byte[8];
            byte status = Command(0x04, new byte[0], reply);
            pageSize = BitConverter.ToUInt32(reply, 0);
            pageCount = BitConverter.ToUInt32(reply, 4);
            return status;
        }

        public byte CmdFlashEraseFirmware(out int result)
        {
            return CommandResult(0x05, new byte[0], out result);
        }

        public byte CmdFlashVerifyEraseFirmware(out int result)
        {
            return CommandResult(0x06, new byte[0], out result);
        }

        public byte CmdFlashBufferSet(UInt32 offset, UInt32 count, byte[] buffer)
        {
            byte[] request = Numbers(offset, count);
            Array.Resize(ref request, 8 + (int)count);
            Array.Copy(buffer, offset, request, 8, count);
            return Command(0x07, request, new byte[0]);
        }

        public byte CmdFlashBufferGet(UInt32 offset, UInt32 count, byte[] buffer)
        {
            return Command(0x08, Numbers(offset, count), buffer, (int)offset);
        }

        public byte CmdFlashBufferRead(UInt32 page, out int result)
        {
            return CommandResult(0x09, Numbers(page), out result);
        }

        public byte CmdFlashBufferWrite(UInt32 page, out int result)
        {
            return CommandResult(0x0A, Numbers(page), out result);
        }

        public byte CmdChangeSpeed()
        {
            return Command(0x0B, new byte[0], new byte[0]);
        }

        public byte CmdStartUpdateFirmware()
        {
            return Command(0x0C, new byte[0], new byte[0]);
        }

        public byte CmdRebootAddress(int address)
        {
            return Command(0x0D, Numbers((UInt32)address), new byte[0]);
        }
    }

    class FendevikProtocolException : Exception
    {
        public FendevikProtocolException(string message) : base(message)
        {
        }
    }

    class FendevikFirmwareInfo
    {
        public UInt32 VersionBootloader;
        public UInt32 TypeController;
        public UInt32 MaxSizeFlashBlock;
        public UInt32 VersionFirmware;
        public UInt32 VersionFirmware2;
        public UInt32 ResetSource;
    }

    class CFlashInfo
    {
        public byte State;
        public byte JEDEC;
        public byte ChipID1;
        public byte ChipID2;
    }

    class ComPortSetup
    {
        public int _timeoutRead = 1000;
    }

    /// <summary>
    /// The serial line, opened at 9600.
    /// </summary>
    class ComPort
    {
        private SerialPort _port;

        public ComPort(string portName)
        {
            _port = new SerialPort(portName, 9600);
            _port.Open();
        }

        public void Write(byte[] buffer, int count, int timeout)
        {
            _port.WriteTimeout = timeout;
            _port.Write(buffer, 0, count);
        }

        /// <summary>
        /// Reads exactly count bytes; TimeoutException when the line stays silent for timeout ms.
        /// </summary>
        public byte[] Read(int count, int timeout)
        {
            _port.ReadTimeout = timeout;
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
                done += _port.Read(buffer, done, count - done);
            return buffer;
        }

        public void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public void ChangeSpeed()
        {
            _port.BaudRate = 115200;
        }

        public void Close()
        {
            _port.Close();
        }
    }
}
