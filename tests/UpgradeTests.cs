using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NDIRSensorUpgradeHost.Tests
{
    /// <summary>
    /// Each test joins FirmwareUpgradeForm to the tool stand-in as the program does, over a socat
    /// pty pair whose other end the device stand-in answers (or nothing does).
    /// </summary>
    public sealed class UpgradeTests : IDisposable
    {
        private static readonly string outputFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Each test gets its own folder, so cable links and device images never collide between
        /// tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ndir-iap-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> processes = new List<Process>();
        private Form toolForm;
        private FirmwareUpgradeForm upgradeForm;

        public UpgradeTests()
        {
            Directory.CreateDirectory(folder);
        }

        private string ToolPort
        {
            get { return Path.Combine(folder, "tool"); }
        }

        private string DeviceImage
        {
            get { return Path.Combine(folder, "received.bin"); }
        }

        [Fact]
        public void BinUpgradeWritesTheImageAndHandsThePortBack()
        {
            // 2500 bytes in 1024-byte packages gives 1024, 1024 and a short last package of 452.
            // The fixed seed keeps the image the same on every run.
            byte[] firmware = new byte[2500];
            new Random(7).NextBytes(firmware);
            string path = Path.Combine(folder, "firmware.bin");
            File.WriteAllBytes(path, firmware);
            OpenTool(true);
            Assert.Equal(ToolPort + " @ 9600", Field<Label>(upgradeForm, "portValueLabel").Text);

            Assert.Equal("升级完成", Upgrade(path, 1024));

            Assert.Equal(firmware, File.ReadAllBytes(DeviceImage));
            // After the upgrade, the tool must again own the port at its old rate, with polling
            // on.
            SerialPort port = Field<SerialPort>(toolForm, "serialPort");
            Assert.True(port.IsOpen);
            Assert.Equal(9600, port.BaudRate);
            Assert.Equal("9600", Field<ComboBox>(toolForm, "baudCombo").SelectedItem);
            Assert.True(Field<System.Windows.Forms.Timer>(toolForm, "pollTimer").Enabled);
            byte[] startFrame = (byte[])typeof(FirmwareUpgradeForm).GetMethod("BuildStartFrame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(upgradeForm, null);
            // A start frame sent through the tool's own port must draw the device's 81 reply into
            // the tool's log. This shows its reader is back on the cable.
            port.Write(startFrame, 0, startFrame.Length);
            PumpUntil(() => Field<TextBox>(toolForm, "logBox").Text.Contains("收到: F1 81"), 5000);
        }

        [Fact]
        public void HexUpgradeWritesTheImageConvertedFromTheOffset()
        {
            // Forty bytes from 0x2000 in 16-byte packages gives 16, 16 and 8. The image matches
            // only if conversion starts at that offset.
            byte[] data = Enumerable.Range(0, 40).Select(i => (byte)(i * 7)).ToArray();
            string path = FirmwareFileTests.WriteHex(
                FirmwareFileTests.HexRecord(0x2000, 0x00, data.Take(16).ToArray()),
                FirmwareFileTests.HexRecord(0x2010, 0x00, data.Skip(16).Take(16).ToArray()),
                FirmwareFileTests.HexRecord(0x2020, 0x00, data.Skip(32).ToArray()),
                ":00000001FF");
            OpenTool(true);

            Assert.Equal("升级完成", Upgrade(path, 16));

            Assert.Equal(data, File.ReadAllBytes(DeviceImage));
        }

        [Fact]
        public void CancelStopsTheTransferAndHandsThePortBack()
        {
            string path = Path.Combine(folder, "firmware.bin");
            // 2560 bytes in 64-byte packages makes 40 packages, so the transfer is still running
            // when cancel is pressed.
            File.WriteAllBytes(path, new byte[64 * 40]);
            OpenTool(true);
            Label status = Field<Label>(upgradeForm, "statusValueLabel");
            Button closeButton = Field<Button>(upgradeForm, "closeButton");

            LoadFirmware(path, 64);
            Field<Button>(upgradeForm, "startButton").PerformClick();
            PumpUntil(() => status.Text.StartsWith("发送第 "), 20000);
            Field<Button>(upgradeForm, "cancelButton").PerformClick();
            // A close while the worker still hands the port back is refused.
            upgradeForm.Close();
            Assert.False(upgradeForm.IsDisposed);
            PumpUntil(() => closeButton.Enabled, 20000);

            Assert.Equal("已取消", status.Text);
            Assert.True(Field<System.Windows.Forms.Timer>(toolForm, "pollTimer").Enabled);
            // Not every package arrived, so the device never wrote the image.
            Assert.False(File.Exists(DeviceImage));
            Assert.Equal(9600, Field<SerialPort>(toolForm, "serialPort").BaudRate);
            Assert.True(Field<SerialPort>(toolForm, "serialPort").IsOpen);
        }

        [Fact]
        public void SilentDeviceEndsInNoResponse()
        {
            string path = Path.Combine(folder, "firmware.bin");
            File.WriteAllBytes(path, new byte[100]);
            // No device answers on the cable.
            OpenTool(false);

            Assert.Equal("设备无响应", Upgrade(path, 1024));

            Assert.Equal(9600, Field<SerialPort>(toolForm, "serialPort").BaudRate);
        }

        public void Dispose()
        {
            if (upgradeForm != null)
            {
                // The upgrade window is shown with the tool as owner, so it goes first.
                upgradeForm.Dispose();
            }
            if (toolForm != null)
            {
                toolForm.Close();
            }
            // The device goes before the cable it reads from.
            processes.Reverse();
            foreach (Process process in processes)
            {
                process.Kill();
                // Waiting for exit keeps the processes from holding files in the folder deleted
                // next.
                process.WaitForExit();
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts the cable and, when asked, the device; opens the branded tool, connects it at 9600
        /// and opens the upgrade window on it, as the 升级固件 button does.
        /// </summary>
        private void OpenTool(bool withDevice)
        {
            string devicePort = Path.Combine(folder, "device");
            Start("socat", "pty,raw,echo=0,link=" + ToolPort + " pty,raw,echo=0,link=" + devicePort);
            // socat creates its links a little after it starts.
            PumpUntil(() => File.Exists(ToolPort) && File.Exists(devicePort), 5000);
            if (withDevice)
            {
                Start("mono", "\"" + Path.Combine(outputFolder, "NDIRSensorDeviceStandIn.exe") + "\" " + devicePort + " " + DeviceImage);
            }

            toolForm = LauncherTests.CreateToolForm();
            // Branding comes before Inject, as the program does.
            Branding.Apply(toolForm);
            UpgradeInjector.Inject(toolForm);
            toolForm.Show();
            Field<ComboBox>(toolForm, "portCombo").Text = ToolPort;
            Field<Button>(toolForm, "connectButton").PerformClick();
            upgradeForm = new FirmwareUpgradeForm(toolForm);
            // These steps follow the order the 升级固件 button uses.
            upgradeForm.Show(toolForm);
        }

        private void LoadFirmware(string path, int packageSize)
        {
            // The package size is set before the file is loaded.
            Field<NumericUpDown>(upgradeForm, "packageSizeBox").Value = packageSize;
            typeof(FirmwareUpgradeForm).GetField("firmwarePath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(upgradeForm, path);
            typeof(FirmwareUpgradeForm).GetMethod("LoadFirmwareFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(upgradeForm, null);
        }

        /// <summary>
        /// Loads the image, presses 开始升级 and waits until the window is handed back; returns the
        /// final status.
        /// </summary>
        private string Upgrade(string path, int packageSize)
        {
            LoadFirmware(path, packageSize);
            Field<Button>(upgradeForm, "startButton").PerformClick();
            Button closeButton = Field<Button>(upgradeForm, "closeButton");
            // Start must lock the window at once, before any reply arrives.
            Assert.False(closeButton.Enabled);
            PumpUntil(() => closeButton.Enabled, 60000);
            return Field<Label>(upgradeForm, "statusValueLabel").Text;
        }

        private void Start(string program, string arguments)
        {
            processes.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
        }

        private static T Field<T>(object target, string name) where T : class
        {
            // The names are private members reached by reflection, so renaming one fails at run
            // time. A null result fails here with a clear assertion.
            T value = ReflectionAccess.GetField<T>(target, name);
            Assert.NotNull(value);
            return value;
        }

        private static void PumpUntil(Func<bool> done, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                // The test runs on the forms' thread, so pending messages must be pumped or the
                // forms never update while it waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
