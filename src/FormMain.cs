/*
 * Main window that loads a firmware file into a sector-padded buffer and runs the update on a
 * background thread. A successful LoadFirmware enables the update button. The update click opens
 * the port, hands it with the header and image to FirmwareUpdater, and keeps the toolbar disabled
 * until the worker ends.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
namespace FirmwareUpdate
{
    public partial class FormMain : Form
    {
        private const int FLASH_SECTOR_DATA_SIZE = 512;

        private FirmwareHeader _firmwareHeader;
        internal byte[] _firmware;

        public FormMain()
        {
            InitializeComponent();
            tscbPort.Items.AddRange(SerialPort.GetPortNames());
            speedComboBox.SelectedIndex = 0;
        }

        public void ErrorTextFieldInvoke(string text)
        {
            // Invoke runs the append on the UI thread and blocks until it is done, so worker
            // threads can report here.
            Invoke(new Action(() => tbError.AppendText(text + Environment.NewLine)));
        }

        internal void LoadFirmware(string fileName)
        {
            try
            {
                byte[] file = File.ReadAllBytes(fileName);
                FirmwareHeader header = FirmwareHeader.FromBytes(file);
                // FirmwareUpdater copies whole 512-byte sectors, so the image is zero-padded to them.
                byte[] firmware = new byte[(header.FirmwareCryptSize + FLASH_SECTOR_DATA_SIZE - 1) / FLASH_SECTOR_DATA_SIZE * FLASH_SECTOR_DATA_SIZE];
                // Example: a size of 1300 gives 1536 bytes, 236 of them zero padding. A file
                // shorter than 8 + size bytes throws here, which keeps the previous image.
                Array.Copy(file, FirmwareHeader.Size, firmware, 0, header.FirmwareCryptSize);
                _firmwareHeader = header;
                _firmware = firmware;
                // The version word prints high byte first: 0x01020304 shows as 1.2.3.4.
                ErrorTextFieldInvoke(String.Format("Файл прошивки: версия - {0}.{1}.{2}.{3}, размер - {4}", (header.FirmwareVersion >> 24) & 0xFF, (header.FirmwareVersion >> 16) & 0xFF, (header.FirmwareVersion >> 8) & 0xFF, header.FirmwareVersion & 0xFF, header.FirmwareCryptSize));
                tsbUpdate.Enabled = true;
            }
            catch (Exception ex)
            {
                ErrorTextFieldInvoke("Ошибка! " + ex.Message);
            }
        }

        private void tsbOpen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                    LoadFirmware(dialog.FileName);
            }
        }

        private void tsbUpdate_Click(object sender, EventArgs e)
        {
            ComPort comPort;
            try
            {
                comPort = new ComPort(tscbPort.Text);
            }
            catch (Exception ex)
            {
                ErrorTextFieldInvoke("Ошибка! " + ex.Message);
                return;
            }
            // The worker re-enables the toolbar when it is done, which blocks a second load or
            // update in the meantime.
            toolStrip.Enabled = false;
            FirmwareUpdater updater = new FirmwareUpdater(new FendevikProtocol(comPort, new ComPortSetup()), this, _firmwareHeader, _firmware);
            new Thread(() =>
            {
                updater.DoUpdate();
                // Closing the port and restoring the toolbar run on the UI thread after DoUpdate
                // returns.
                Invoke(new Action(() =>
                {
                    comPort.Close();
                    toolStrip.Enabled = true;
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
