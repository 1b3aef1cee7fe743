using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FirmwareUpdate;
using Xunit;

public class CrcTests
{
    [Fact]
    public void Stm32Crc32OfOneWord()
    {
        // The bytes form the little-endian word 0x12345678, the single word fed to the CRC.
        Assert.Equal(0xDF8A8A2Bu, CRC.STM32_SoftCRC32(new byte[] { 0x78, 0x56, 0x34, 0x12 }, 4));
    }
}

/// <summary>
/// The form as the program opens it, on a virtual serial line whose other end is the bootloader stand-in.
/// </summary>
public class FormMainTests : IDisposable
{
    const uint VERSION = 0x01020304;
    /// <summary>
    /// 1300 bytes is not a multiple of 512, so the image fills three sectors with 236 zero bytes of
    /// padding.
    /// </summary>
    readonly byte[] _image = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7 + 3)).ToArray();
    readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Process _socat;
    readonly List<string> _log = new List<string>();
    Process _bootloader;
    FormMain _form;

    public FormMainTests()
    {
        Directory.CreateDirectory(_dir);
        _socat = Process.Start("socat", String.Format("pty,raw,echo=0,link={0}/program pty,raw,echo=0,link={0}/device", _dir));
        // Waits for socat to create both links before any test opens them.
        while (!File.Exists(_dir + "/program") || !File.Exists(_dir + "/device"))
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        if (_form != null)
            _form.Invoke(new Action(_form.Close));
        if (_bootloader != null)
            _bootloader.Kill();
        _socat.Kill();
    }

    void StartBootloader(string version, string address = "1")
    {
        _bootloader = Process.Start(new ProcessStartInfo("mono", String.Format("Bootloader.exe {0}/device {1} {2}", _dir, version, address))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });
        // Output arrives on another thread, hence the lock; null Data marks the end of the stream.
        _bootloader.OutputDataReceived += (sender, e) => { lock (_log) if (e.Data != null) _log.Add(e.Data); };
        _bootloader.BeginOutputReadLine();
        while (Log().Length == 0)
            Thread.Sleep(50);
    }

    string[] Log()
    {
        lock (_log)
            return _log.ToArray();
    }

    T OnForm<T>(Func<T> action)
    {
        return (T)_form.Invoke(action);
    }

    /// <summary>
    /// The form needs its own STA thread with a message loop; waiting for Shown ensures the handle
    /// exists, so Invoke works.
    /// </summary>
    void StartForm()
    {
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread thread = new Thread(() =>
        {
            _form = new FormMain();
            _form.Shown += delegate { shown.Set(); };
            Application.Run(_form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.WaitOne();
    }

    string WriteFirmware(int imageBytes)
    {
        string path = Path.Combine(_dir, "firmware.bin");
        // The header always declares the full 1300 bytes; passing fewer imageBytes makes a
        // truncated file.
        byte[] header = FirmwareHeader.GetBytes(new FirmwareHeader { FirmwareVersion = VERSION, FirmwareCryptSize = (uint)_image.Length });
        File.WriteAllBytes(path, header.Concat(_image.Take(imageBytes)).ToArray());
        return path;
    }

    /// <summary>
    /// Loads the firmware, types the address and speed, presses update and waits for the end; returns the message field.
    /// </summary>
    string RunUpdate(string address, int speed)
    {
        StartForm();
        OnForm(() =>
        {
            _form.LoadFirmware(WriteFirmware(_image.Length));
            _form.tscbPort.Text = _dir + "/program";
            _form.tstbAddress.Text = address;
            _form.speedComboBox.SelectedIndex = speed;
            _form.tsbUpdate.PerformClick();
            return 0;
        });
        // Polls up to 600 × 200 ms, two minutes in all, for the toolbar to come back, which is the
        // form's end-of-update signal.
        for (int i = 0; i < 600 && !OnForm(() => _form.toolStrip.Enabled); i++)
            Thread.Sleep(200);
        return OnForm(() => _form.tbError.Text);
    }

    /// <summary>
    /// The last page the stand-in committed at index.
    /// </summary>
    byte[] WrittenPage(int index)
    {
        // Lines read as FlashBufferWrite, page, hex, arrow, status. The trailing space keeps page
        // 1 from matching 10, and Last takes the latest commit.
        string line = Log().Last(l => l.StartsWith("FlashBufferWrite " + index + " "));
        string hex = line.Split(' ')[2];
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>
    /// The expected 528-byte page: data from offset 0, zeros up to 512, the version big-endian at
    /// 512, zeros from 516 to 523, and the CRC of the first 512 bytes big-endian at 524.
    /// </summary>
    static byte[] ExpectedPage(byte[] data, uint version)
    {
        byte[] page = new byte[528];
        data.CopyTo(page, 0);
        Pack.UInt32_To_BE(version, page, 512);
        Pack.UInt32_To_BE(CRC.STM32_SoftCRC32(page, 512), page, 524);
        return page;
    }

    [Fact]
    public void LoadsAnImageOfPartialSectorsAndRefusesATruncatedFile()
    {
        StartForm();
        // One byte short of the declared size, the copy throws, so the field starts with the
        // 7-character error prefix and the update button stays off.
        Assert.Equal("Ошибка!", OnForm(() => { _form.LoadFirmware(WriteFirmware(_image.Length - 1)); return _form.tbError.Text.Substring(0, 7); }));
        Assert.False(OnForm(() => _form.tsbUpdate.Enabled));

        OnForm(() => { _form.LoadFirmware(WriteFirmware(_image.Length)); return 0; });
        Assert.Contains("Файл прошивки: версия - 1.2.3.4, размер - 1300", OnForm(() => _form.tbError.Text));
        Assert.True(OnForm(() => _form.tsbUpdate.Enabled));
        Assert.Equal(_image.Concat(new byte[236]), _form._firmware);
    }

    [Fact]
    public void UpdatesAt115200WritingVerifiedPagesThenTheHeader()
    {
        StartBootloader("1.5.1.0");
        string field = RunUpdate("", 1);

        Assert.Contains("Скорость 115200 установлена.", field);
        Assert.Contains("Проверка сектора FLASH - 3/3", field);
        Assert.True(field.IndexOf("Проверка сектора FLASH - 3/3") < field.IndexOf("Запись заголовка..."));
        Assert.Contains("Обновление прошивки началось.", field);
        Assert.DoesNotContain(Log(), l => l.StartsWith("RebootAddress"));
        Assert.Contains(Log(), l => l.StartsWith("ChangeSpeed"));
        Assert.Contains(Log(), l => l.StartsWith("StartUpdateFirmware") && l.Contains(" pages 3 "));
        byte[] header = FirmwareHeader.GetBytes(new FirmwareHeader { FirmwareVersion = VERSION, FirmwareCryptSize = 1300 });
        // Page 0 holds the 8-byte header with version 0; pages 1 to 3 each carry 512 bytes of
        // padded image with VERSION.
        Assert.Equal(ExpectedPage(header, 0), WrittenPage(0));
        for (int page = 1; page <= 3; page++)
            Assert.Equal(ExpectedPage(_image.Concat(new byte[236]).Skip((page - 1) * 512).Take(512).ToArray(), VERSION), WrittenPage(page));
    }

    [Fact]
    public void OldBootloaderKeeps9600AndMoves64ByteChunks()
    {
        StartBootloader("1.4.0.0");
        string field = RunUpdate("", 1);

        Assert.Contains("Данная версия загрузчика не поддерживает скорость 115200...", field);
        Assert.Contains("Обновление прошивки началось.", field);
        Assert.DoesNotContain(Log(), l => l.StartsWith("ChangeSpeed"));
        // With 64-byte blocks every transfer is 64 bytes, except the 16-byte tail from 512 to 528.
        Assert.All(Log().Where(l => l.StartsWith("FlashBufferSet ") || l.StartsWith("FlashBufferGet ")),
            l => Assert.Matches(@"^FlashBuffer(Set|Get) (\d+ 64|512 16) -> ASK$", l));
    }

    [Fact]
    public void RebootsTheTypedAddressBeforeEnteringTheBootloader()
    {
        StartBootloader("1.5.1.0", "7");
        string field = RunUpdate("7", 0);

        Assert.StartsWith("RebootAddress 7 -> ASK", Log()[1]);
        Assert.Contains("Reset Source 10000000", field);
        Assert.Contains("Обновление прошивки началось.", field);
    }

    [Fact]
    public void NoAnswerEndsWithAnError()
    {
        string field = RunUpdate("", 0);

        Assert.Contains("Ошибка! ", field);
        Assert.DoesNotContain("Стирание FLASH", field);
    }

    [Fact]
    public void VersionRequestsAnsweredWithNackGiveUp()
    {
        SerialPort device = new SerialPort(_dir + "/device", 9600);
        device.Open();
        new Thread(() =>
        {
            try
            {
                while (true)
                    if (device.ReadByte() == 0xA5)
                    {
                        // Skips the command, the two length bytes and the checksum of an empty
                        // request. It then answers GetVersion with NACK, no payload and checksum
                        // 0xA5 + 0x01 + 0x15 = 0xBB.
                        for (int i = 0; i < 4; i++)
                            device.ReadByte();
                        device.Write(new byte[] { 0xA5, 0x01, 0x15, 0, 0, 0xBB }, 0, 6);
                    }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
        string field = RunUpdate("", 0);
        device.Close();

        Assert.Contains("Ошибка! GetVersion (NACK)", field);
    }

    [Fact]
    public async Task ReplyWithAWrongChecksumThrows()
    {
        SerialPort device = new SerialPort(_dir + "/device", 9600);
        device.Open();
        ComPort comPort = new ComPort(_dir + "/program");
        FendevikProtocol protocol = new FendevikProtocol(comPort, new ComPortSetup());
        Task<byte> call = Task.Run(() => protocol.CmdStartUpdateFirmware());
        device.ReadTimeout = 5000;
        // The device end reads the 5-byte empty request and answers with checksum 0, where 0xA5 +
        // 0x0C + 0x06 = 0xB7 would match.
        for (int i = 0; i < 5; i++)
            device.ReadByte();
        device.Write(new byte[] { 0xA5, 0x0C, FendevikProtocol.ASK, 0, 0, 0 }, 0, 6);

        await Assert.ThrowsAsync<FendevikProtocolException>(() => call);
        comPort.Close();
        device.Close();
    }
}
