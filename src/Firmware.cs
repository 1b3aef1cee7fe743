using System;
namespace FirmwareUpdate
{
    /// <summary>
    /// Header of a firmware file; the encrypted image of FirmwareCryptSize bytes follows it.
    /// </summary>
    class FirmwareHeader
    {
        public const int Size = 8;
        public UInt32 FirmwareVersion;
        public UInt32 FirmwareCryptSize;

        public static byte[] GetBytes(FirmwareHeader header)
        {
            byte[] bytes = new byte[Size];
            BitConverter.GetBytes(header.FirmwareVersion).CopyTo(bytes, 0);
            BitConverter.GetBytes(header.FirmwareCryptSize).CopyTo(bytes, 4);
            return bytes;
        }

        public static FirmwareHeader FromBytes(byte[] bytes)
        {
            return new FirmwareHeader { FirmwareVersion = BitConverter.ToUInt32(bytes, 0), FirmwareCryptSize = BitConverter.ToUInt32(bytes, 4) };
        }
    }

    static class Pack
    {
        public static void UInt32_To_BE(uint value, byte[] buffer, int offset)
        {
            for (int i = 0; i < 4; i++)
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
        }
    }

    static class CRC
    {
        /// <summary>
        /// The STM32 CRC unit: polynomial 0x04C11DB7, initial value 0xFFFFFFFF, no reflection and
        /// no final XOR, fed 32-bit little-endian words.
        /// </summary>
        public static UInt32 STM32_SoftCRC32(byte[] data, UInt32 length)
        {
            UInt32 crc = 0xFFFFFFFF;
            for (int i = 0; i + 4 <= length; i += 4)
            {
                crc ^= BitConverter.ToUInt32(data, i);
                for (int bit = 0; bit < 32; bit++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }
    }
}
