/*
 * Runs a firmware update of a controller through its bootloader over the protocol object's serial
 * link, and reports progress as text on the main form. DoUpdate runs UpdateFirmware.
 * UpdateFirmware optionally reboots the device at the address typed in the form, syncs with the
 * bootloader, and reads version and flash geometry into fields that every later step depends on.
 * The image is then sent page by page: each 512-byte slice gets the version word and a CRC, goes
 * into the device's page buffer in chunks, is committed to a flash page, then read back and
 * compared. The header goes to page 0 last, and the update starts only after the header verifies.
 */
using System;
using System.Text;
using System.Threading;
namespace FirmwareUpdate
{
    class FirmwareUpdater
    {
        /// <summary>
        /// Versions hold one byte per part, so ReadInfo prints this as 1.5.0.0. From this
        /// bootloader version on, UpdateFirmware allows the speed change.
        /// </summary>
        private const uint Boot_Loader_Version_With_Multibaudrate = 0x1050000;
        private const uint Boot_Loader_Version_With_Extended_Sector_Count = 0x1050100;
        /// <summary>
        /// Firmware bytes carried per flash page. The version word and CRC follow at offsets 512
        /// and 524.
        /// </summary>
        private const int FLASH_SECTOR_DATA_SIZE = 512;

        private FendevikProtocol _protocol = null;
        private FormMain _formMain = null;
        private FendevikFirmwareInfo _firmwareInfo;
        private CFlashInfo _flashInfo;
        /// <summary>
        /// Filled by ReadInfo. EraseFirmware adds 1000 to it and uses the sum as the read timeout.
        /// </summary>
        private int _flashDelayEraseAll = 0;
        /// <summary>
        /// Page geometry reported by the device in ReadInfo. Every page buffer built or read here
        /// has _flashPageSize bytes, so it must be at least 528 to hold the CRC word at 524.
        /// </summary>
        private UInt32 _flashPageSize = 0;
        private UInt32 _flashPageCount = 0;

        /// <summary>
        /// Chunk size for each buffer transfer, indexed by _bootloaderSectorCountTag (0 or 1): 64
        /// bytes for older bootloaders and 528 for newer ones. ReadInfo rejects a device whose
        /// reported block size differs from the selected entry.
        /// </summary>
        private readonly UInt32[] FLASH_SECTOR_DATA_COUNT = { 64, FLASH_SECTOR_DATA_SIZE + 16 };
        /// <summary>
        /// Used both to round up the page count and as the stride into _firmware.
        /// </summary>
        private UInt32 _flashRealPageSize = FLASH_SECTOR_DATA_SIZE;

        private FirmwareHeader _firmwareHeader;
        private byte[] _firmware;
        /// <summary>
        /// Either 0 or 1, taken from a bool in ReadInfo, and 0 until then. ReadInfo must therefore
        /// run before any page transfer.
        /// </summary>
        private UInt32 _bootloaderSectorCountTag;

        /// <summary>
        /// Only stores references; nothing is sent until DoUpdate. header.FirmwareCryptSize decides
        /// how many data pages are written.
        /// </summary>
        public FirmwareUpdater(FendevikProtocol protocol, FormMain formMain, FirmwareHeader header, byte[] firmware)
        {
            _protocol = protocol;
            _formMain = formMain;
            _firmwareHeader = header;
            _firmware = firmware;

        }
        /// <summary>
        /// Exceptions are shown on the form instead of propagating to the caller, and make it
        /// return false.
        /// </summary>
        public bool DoUpdate()
        {
            try
            {
                UpdateFirmware();
            }
            catch (FendevikProtocolException ex)
            {
                _formMain.ErrorTextFieldInvoke("Ошибка! " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _formMain.ErrorTextFieldInvoke("Ошибка! " + ex.Message);
                return false;
            }
            return true;
        }

        protected void UpdateFirmware()
        {

            int address = 0;
            int speed = 0;
            try
            {
                // An empty or non-numeric address makes Convert throw. The catch leaves address at
                // 0, so the reboot is skipped.
                address = Convert.ToInt32(_formMain.tstbAddress.Text);
            }
            catch (Exception)
            {

            }

            if (address != 0)
            {
                Reboot(address);
            }
            // The result is not checked here. ReadInfo repeats GetVersion and throws on NACK.
            BackDoor();
            // ReadInfo fills the chunk size, page geometry and erase delay used by every later
            // step, so it has to come before erasing and writing.
            ReadInfo();
            
            
            // Invoke runs this read on the form's thread, because the combo box belongs to the
            // form.
            _formMain.Invoke(new Action(() =>
           {
               speed =_formMain.speedComboBox.SelectedIndex;
           }));
            // ChangeSpeed runs only when the bootloader version is at least
            // Boot_Loader_Version_With_Multibaudrate. Otherwise the update continues at the
            // current speed after a message.
            if (speed== 1)//115200
            {
                if (_firmwareInfo.VersionBootloader >= Boot_Loader_Version_With_Multibaudrate)
                {
                    ChangeSpeed();
                }
                else
                {
                    _formMain.ErrorTextFieldInvoke("Данная версия загрузчика не поддерживает скорость 115200...");
                }
            }

            // The firmware area is erased and its erase checked before any page is written.
            EraseFirmware();
            // Data pages are written and verified before the header, and the header is verified
            // before the update is started. Only after that does StartUpdateFirmware run.
            WriteFirmware();
            VerifyFirmware();
            WriteFirmwareHeader();
            VerifyFirmwareHeader();
            StartUpdateFirmware();
        }

        protected void Reboot(int address)
        {
            // Any failure here is swallowed, so the update still goes on to BackDoor.
            try
            {
                _formMain.ErrorTextFieldInvoke(String.Format("Перезагрузка контроллера. Адрес - {0}...", address));
                _protocol.CmdRebootAddress(address);
            }
            catch (Exception)
            {

            }
        }
        protected bool BackDoor()
        {
            _formMain.ErrorTextFieldInvoke("Вход в загрузчик...");
            DateTime timeStart = DateTime.Now;
            do
            {
                try
                {
                    // For the first 10 seconds, sync bytes are sent every 50 ms. After that,
                    // GetVersion decides success. Protocol exceptions restart the loop until 20 seconds
                    // have passed; after that, or on any other exception, it ends and returns false.
                    if ((DateTime.Now - timeStart).TotalSeconds > 10)
                    {
                        if (_protocol.CmdGetVersion(out _firmwareInfo) != FendevikProtocol.ASK)
                        {
                            throw new FendevikProtocolException("GetVersion (NACK)");
                        }
                        _formMain.ErrorTextFieldInvoke("Вход в загрузчик выполнен...");
                        return true;
                    }
                    // A 10-byte buffer whose first 8 bytes are 0x55 and whose last two stay zero.
                    byte[] buffer = new byte[10];
                    for (int i = 0; i < 8; i++)
                        buffer[i] = 0x55;

                    _protocol._comPort.Write(buffer, 1, 200);
                    // With the 50 ms pause, at most about 200 sync writes happen in the 10-second
                    // phase.
                    Thread.Sleep(50);
                }
                catch (FendevikProtocolException)
                {
                    if ((DateTime.Now - timeStart).TotalSeconds > 20)
                        break;
                }
                catch (Exception ex)
                {
                    _formMain.ErrorTextFieldInvoke("Ошибка! " + ex.Message);
                    break;
                }
            }
            while (true);

            return false;
        }

        protected void StartUpdateFirmware()
        {
            // Sent only after the header in page 0 has been written and verified.
            if (_protocol.CmdStartUpdateFirmware() != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("CmdStartUpdateFirmware (NACK)");
            }
            _formMain.ErrorTextFieldInvoke("Обновление прошивки началось.");
            _formMain.ErrorTextFieldInvoke("Не выключайте питание контроллера до завершения обновления.");
        }

        protected void VerifyFirmware()
        {
            // Page count rounded up. A FirmwareCryptSize of 1300 gives 2 full pages plus a
            // 276-byte remainder, so 3 pages, read back from flash pages 1 to 3.
            Int64 sectorcount = _firmwareHeader.FirmwareCryptSize / _flashRealPageSize;
            if (_firmwareHeader.FirmwareCryptSize % _flashRealPageSize > 0) sectorcount++;

            for (uint i = 0; i < sectorcount; i++)
            {
                _formMain.ErrorTextFieldInvoke(String.Format("Проверка сектора FLASH - {0}/{1} {2}", i + 1, sectorcount, DateTime.Now.ToLongTimeString()));
                byte[] flashSector = new byte[_flashPageSize];
                ReadSectorFlash(i + 1, flashSector);

                byte[] tSector;
                FillFlashSector(i, out tSector);
                // Compares the whole page, including the version word, the CRC and the zero bytes
                // around them.
                for (int t = 0; t < tSector.Length; t++)
                {
                    if (flashSector[t] != tSector[t])
                    {
                        throw new FendevikProtocolException("Сбой при проверке записи во FLASH.");
                    }
                }
            }

        }
        protected void VerifyFirmwareHeader()
        {
            _formMain.ErrorTextFieldInvoke("Проверка заголовка...");
            byte[] flashSector = new byte[_flashPageSize];
            // Page 0 holds the header, rebuilt for comparison the same way WriteFirmwareHeader
            // builds it.
            ReadSectorFlash(0, flashSector);

            byte[] tSector;
            byte[] headerBytes = FirmwareHeader.GetBytes(_firmwareHeader);
            FillFlashSectorHeader(headerBytes, out tSector);
            for (int t = 0; t < tSector.Length; t++)
            {
                if (flashSector[t] != tSector[t])
                {
                    throw new FendevikProtocolException("Сбой при проверке записи заголовка.");
                }
            }
            _formMain.ErrorTextFieldInvoke("Проверка заголовка - OK");
        }
        /// <summary>
        /// Asks the device to load flash page index into its buffer, then pulls the buffer back in
        /// chunks of the current transfer size, each to the same offset in sector. A 528-byte page
        /// with 64-byte chunks takes 8 reads plus a 16-byte read at offset 512. With 528-byte
        /// chunks it takes one read.
        /// </summary>
        private void ReadSectorFlash(uint index, byte[] sector)
        {
            ReadFromFlashToBuffer(index);
            uint sectorcount = _flashPageSize / FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
            for (uint i = 0; i < sectorcount; i++)
            {
                uint offset = i * FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
                ReadFromBuffer(offset, FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag], sector);
            }

            if (_flashPageSize % FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag] != 0)
            {
                uint offset = sectorcount * FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
                ReadFromBuffer(offset, _flashPageSize % FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag], sector);
            }
        }
        protected void ReadFromBuffer(UInt32 index, UInt32 count, byte[] buffer)
        {
            if (_protocol.CmdFlashBufferGet(index, count, buffer) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashBufferGet (NACK)");
            }
        }
        /// <summary>
        /// Both a NACK and a nonzero status from the device abort with a protocol exception.
        /// </summary>
        private void ReadFromFlashToBuffer(UInt32 index)
        {
            int ReadBack = 0;
            if (_protocol.CmdFlashBufferRead(index, out ReadBack) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashBufferRead (NACK)");
            }
            if (ReadBack != 0)
            {
                throw new FendevikProtocolException("Сбой при чтении буфера из FLASH");
            }
        }
        protected void WriteFirmware()
        {
            // Uses the same rounding as VerifyFirmware. Image page i goes to flash page i + 1
            // because page 0 is kept for the header.
            Int64 sectorcount = _firmwareHeader.FirmwareCryptSize / _flashRealPageSize;
            if (_firmwareHeader.FirmwareCryptSize % _flashRealPageSize > 0) sectorcount++;

            for (uint i = 0; i < sectorcount; i++)
            {
                _formMain.ErrorTextFieldInvoke(String.Format("Запись сектора FLASH - {0}/{1} {2}", i + 1, sectorcount, DateTime.Now.ToLongTimeString()));
                byte[] tSector;
                FillFlashSector(i, out tSector);
                WriteFlashSector(i + 1, tSector);
            }
        }
        /// <summary>
        /// Runs only after every data page has been written and verified.
        /// </summary>
        protected void WriteFirmwareHeader()
        {
            _formMain.ErrorTextFieldInvoke("Запись заголовка...");

            byte[] headerBytes = FirmwareHeader.GetBytes(_firmwareHeader);
            byte[] tSector;
            FillFlashSectorHeader(headerBytes, out tSector);
            WriteFlashSector(0, tSector);

            _formMain.ErrorTextFieldInvoke("Запись заголовка - OK");
        }
        /// <summary>
        /// Builds the header page: header bytes at the start, zeros after them, and a CRC of the
        /// first 512 bytes at offset 524. Unlike data pages, it gets no version word at offset 512.
        /// </summary>
        protected void FillFlashSectorHeader(byte[] data, out byte[] sector)
        {
            sector = new byte[_flashPageSize];
            for (int i = 0; i < _flashRealPageSize; i++)
            {
                sector[i] = 0;
            }
            Array.Copy(data, sector, data.Length);
            Pack.UInt32_To_BE(CRC.STM32_SoftCRC32(sector, _flashRealPageSize), sector, FLASH_SECTOR_DATA_SIZE + 4 * 3);
        }

        /// <summary>
        /// Mirror of ReadSectorFlash. It fills the device buffer chunk by chunk from the same
        /// offsets in buffer, then commits it to flash page index. The commit comes only after
        /// every chunk has been accepted; a NACK or a nonzero status aborts.
        /// </summary>
        protected void WriteFlashSector(uint index, byte[] buffer)
        {
            uint sectorcount = _flashPageSize / FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
            for (uint i = 0; i < sectorcount; i++)
            {
                uint offset = i * FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
                WriteToFlashBuffer(offset, FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag], buffer);
            }

            if (_flashPageSize % FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag] != 0)
            {
                uint offset = sectorcount * FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag];
                WriteToFlashBuffer(offset, _flashPageSize % FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag], buffer);
            }

            int WriteBack;
            if (_protocol.CmdFlashBufferWrite(index, out WriteBack) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashBufferWrite (NACK)");
            }

            if (WriteBack != 0)
            {
                throw new FendevikProtocolException("Сбой при записи буфера во FLASH");
            }
        }

        protected void WriteToFlashBuffer(UInt32 offset, UInt32 count, byte[] buffer)
        {
            if (_protocol.CmdFlashBufferSet(offset, count, buffer) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashBufferSet (NACK)");
            }
        }
        /// <summary>
        /// Builds data page index: 512 bytes copied from offset index * 512, the header's
        /// FirmwareVersion at offset 512, and a CRC at offset 524. A full 512 bytes is always
        /// copied, so _firmware must reach the end of the last page. Page 2, for example, reads
        /// bytes 1024 to 1535.
        /// </summary>
        protected void FillFlashSector(uint index, out byte[] sector)
        {
            sector = new byte[_flashPageSize];
            uint offset = index * _flashRealPageSize;
            Buffer.BlockCopy(_firmware, (int)offset, sector, 0, (int)_flashRealPageSize);

            Pack.UInt32_To_BE(_firmwareHeader.FirmwareVersion, sector, FLASH_SECTOR_DATA_SIZE + 4 * 0);
            // The CRC covers only the first 512 bytes, so the version word written just before it
            // does not enter it.
            Pack.UInt32_To_BE(CRC.STM32_SoftCRC32(sector, _flashRealPageSize), sector, FLASH_SECTOR_DATA_SIZE + 4 * 3);
        }

        protected void EraseFirmware()
        {
            // Erasing the firmware area can take longer than a normal reply. The read timeout is
            // therefore raised to the reported erase delay plus 1000 for both erase commands. The
            // finally block restores the old value even when a command fails.
            int LastTimeOut = _protocol._setup._timeoutRead;
            _protocol._setup._timeoutRead = _flashDelayEraseAll + 1000;
            try
            {
                _formMain.ErrorTextFieldInvoke("Стирание FLASH ...");
                int eraseResult;
                if (_protocol.CmdFlashEraseFirmware(out eraseResult) != FendevikProtocol.ASK)
                {
                    throw new FendevikProtocolException("FlashEraseFirmware (NACK)");
                }
                if (eraseResult != 0)
                {
                    throw new FendevikProtocolException(String.Format("Сбой при стирании FLASH {0}", eraseResult));
                }

                // A second command asks the device to check the erase. A NACK or a nonzero result
                // aborts here too.
                if (_protocol.CmdFlashVerifyEraseFirmware(out eraseResult) != FendevikProtocol.ASK)
                {
                    throw new FendevikProtocolException("FlashVerifyEraseFirmware (NACK)");
                }
                if (eraseResult != 0)
                {
                    throw new FendevikProtocolException(String.Format("Сбой при проверке стирания FLASH {0}", eraseResult));
                }
                _formMain.ErrorTextFieldInvoke("Стирание FLASH - OK");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _protocol._setup._timeoutRead = LastTimeOut;
            }
        }
        protected void ReadInfo()
        {
            if (_protocol.CmdGetVersion(out _firmwareInfo) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("GetVersion (NACK)");
            }
            _formMain.ErrorTextFieldInvoke("Соединение установлено...");
            // Printed one byte per field, high byte first: 0x1050100 reads as 1.5.1.0.
            string tinfo = String.Format("Версия загрузчика - {0}.{1}.{2}.{3}", (_firmwareInfo.VersionBootloader >> 24) & 0xFF, (_firmwareInfo.VersionBootloader >> 16) & 0xFF, (_firmwareInfo.VersionBootloader >> 8) & 0xFF, _firmwareInfo.VersionBootloader & 0xFF);
            _formMain.ErrorTextFieldInvoke(tinfo);
            _bootloaderSectorCountTag = Convert.ToUInt32(_firmwareInfo.VersionBootloader >= Boot_Loader_Version_With_Extended_Sector_Count);
            // The controller type is shown as its low 24 bits, with the top byte in brackets.
            tinfo = String.Format("Тип контроллера - {0}[{1}]. Размер блока - {2}", (_firmwareInfo.TypeController & 0xFFFFFF), (_firmwareInfo.TypeController >> 24) & 0xFF,(_firmwareInfo.MaxSizeFlashBlock));
            _formMain.ErrorTextFieldInvoke(tinfo);
            // The firmware version is shown only if the second copy is its bitwise complement, for
            // example 0x01020304 paired with 0xFEFDFCFB. Otherwise it is reported as undetermined,
            // and the update still continues.
            if ((_firmwareInfo.VersionFirmware != ~_firmwareInfo.VersionFirmware2))
            {
                tinfo = "Версия прошивки - не определена.";
            }
            else
                tinfo = String.Format("Версия прошивки - {0}.{1}.{2}.{3}", (_firmwareInfo.VersionFirmware >> 24) & 0xFF, (_firmwareInfo.VersionFirmware >> 16) & 0xFF, (_firmwareInfo.VersionFirmware >> 8) & 0xFF, _firmwareInfo.VersionFirmware & 0xFF);
            _formMain.ErrorTextFieldInvoke(tinfo);

            tinfo = String.Format("Reset Source {0:X8}", _firmwareInfo.ResetSource);
            _formMain.ErrorTextFieldInvoke(tinfo);

            // The device's block size must equal the chunk size chosen from its bootloader
            // version, or transfers would be split differently from what the device accepts.
            if (_firmwareInfo.MaxSizeFlashBlock != FLASH_SECTOR_DATA_COUNT[_bootloaderSectorCountTag])
            {
                tinfo = String.Format("Размер блока {0} не поддерживается!", _firmwareInfo.MaxSizeFlashBlock);
                throw new FendevikProtocolException(tinfo);
            }

            if (_protocol.CmdFlashGetInfo(out _flashInfo) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashGetInfo (NACK)");
            }
            // A nonzero flash state is only reported; it does not stop the update.
            if (_flashInfo.State != 0)
            {
                tinfo = String.Format("Не отвечает FLASH ({0}).", _flashInfo.State);
            }
            else 
                tinfo = String.Format("FLASH[{0:X2}][{1:X2}][{2:X2}]",_flashInfo.JEDEC, _flashInfo.ChipID1, _flashInfo.ChipID2);
            _formMain.ErrorTextFieldInvoke(tinfo);

            if (_protocol.CmdGetDelayEraseFirmwareFlash(out _flashDelayEraseAll) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("GetDelayEraseFirmwareFlash (NACK)");
            }
            tinfo = String.Format("Delay - {0}", _flashDelayEraseAll);
            _formMain.ErrorTextFieldInvoke(tinfo);

            // Page size and count set the length of every page buffer and the chunk loop counts in
            // ReadSectorFlash and WriteFlashSector.
            if (_protocol.CmdFlashGetPageInfo(out _flashPageSize, out _flashPageCount) != FendevikProtocol.ASK)
            {
                throw new FendevikProtocolException("FlashGetPageInfo (NACK)");
            }
            tinfo = String.Format("Page Size - {0} Page Count - {1}", _flashPageSize, _flashPageCount);
            _formMain.ErrorTextFieldInvoke(tinfo);
        }

        protected void ChangeSpeed()
        {
            _formMain.ErrorTextFieldInvoke("Скорость 115200...");
            // The device is told to switch while the link still runs at the old speed. Only then
            // is the local port switched, so the command is sent at a speed both sides share.
            _protocol.CmdChangeSpeed();
            _formMain.ErrorTextFieldInvoke("Скорость 115200 установлена.");
            _protocol._comPort.ChangeSpeed();
        }
    }
}
