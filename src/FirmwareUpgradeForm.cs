/*
 * Runs a firmware upgrade over a serial port borrowed from the owner form. The user loads a .bin
 * file, or a .hex file converted at a chosen offset, and the data is split into fixed-size
 * packages that a background thread sends after a start frame, resending each one until the device
 * accepts it. During the upgrade the owner's port, poll timer and DataReceived handler are reached
 * through reflection. The owner's handler is swapped for one that parses CRC-checked reply frames
 * into a one-slot mailbox, which the worker polls. The host is switched to 115200 baud and back,
 * and the volatile running flag is the cancellation signal shared by the buttons, form closing and
 * the worker loops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace NDIRSensorUpgradeHost
{
    internal sealed class FirmwareUpgradeForm : Form
    {
        /// <summary>
        /// Starting value of the package-size box; the live value is kept in packageSize and
        /// re-read from the box by RecalculatePackageInfo.
        /// </summary>
        private const int DefaultPackageSize = 1024;
        /// <summary>
        /// Each handshake attempt waits this long for a 0x81 reply, so with StartRepeat attempts
        /// the handshake gives up after roughly 300 × 50 ms = 15 s plus write and logging time.
        /// </summary>
        private const int StartTimeoutMs = 50;
        private const int StartRepeat = 300;
        /// <summary>
        /// Wait for one data package's 0x82 reply before it is resent; packages are resent with no
        /// retry limit while running stays true.
        /// </summary>
        private const int PacketTimeoutMs = 2000;
        /// <summary>
        /// Host rate used for the transfer; if the port already runs at this rate, no switch or
        /// restore takes place.
        /// </summary>
        private const int UpgradeBaudRate = 115200;

        private readonly Form ownerForm;
        /// <summary>
        /// Guards latestResponse, which the serial receive thread writes and the worker thread
        /// reads and clears.
        /// </summary>
        private readonly object responseLock = new object();
        /// <summary>
        /// Raw received bytes awaiting frame parsing; the receive handler appends to it and parses
        /// it while holding a lock on the list itself.
        /// </summary>
        private readonly List<byte> receiveBuffer = new List<byte>();
        private readonly Crc32 crc32 = new Crc32();

        private SerialPort serialPort;
        private System.Windows.Forms.Timer pollTimer;
        /// <summary>
        /// Owner state captured by InstallSerialHook so RestoreSerialHook can put it back: whether
        /// the poll timer was running and the owner's receive handler.
        /// </summary>
        private bool pollTimerWasEnabled;
        private SerialDataReceivedEventHandler originalSerialHandler;
        private SerialDataReceivedEventHandler upgradeSerialHandler;
        /// <summary>
        /// One-slot mailbox: a newer valid frame overwrites an unread older one, and
        /// WaitForResponse takes and clears it.
        /// </summary>
        private byte[] latestResponse;
        private Thread workerThread;
        /// <summary>
        /// Set by StartUpgrade, cleared by cancel, close or the worker's finally; worker loops test
        /// it on every pass, so clearing it stops the handshake, the package loop and response
        /// waits.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// True from InstallSerialHook until RestoreSerialHook finishes; while set, OnFormClosing
        /// refuses to close so the owner's handler is never left detached.
        /// </summary>
        private bool serialHooked;

        private TextBox fileBox;
        private NumericUpDown offsetBox;
        private NumericUpDown packageSizeBox;
        private Label portValueLabel;
        private Label totalSizeValueLabel;
        private Label remainingSizeValueLabel;
        private Label packageValueLabel;
        private Label currentPackageValueLabel;
        private Label estimateValueLabel;
        private Label elapsedValueLabel;
        private Label statusValueLabel;
        private ProgressBar progressBar;
        private RichTextBox logBox;
        private Button chooseButton;
        private Button startButton;
        private Button cancelButton;
        private Button closeButton;

        private string firmwarePath;
        private byte[] firmwareData;
        private int originalBaudRate;
        /// <summary>
        /// Records whether the host port was actually switched, so RestoreOriginalBaudRate only
        /// switches back after a switch took place.
        /// </summary>
        private bool baudChangedForUpgrade;
        private int packageSize = DefaultPackageSize;
        /// <summary>
        /// Derived from the firmware length and packageSize by RecalculatePackageInfo; the worker
        /// sends fullPackageCount packages of packageSize bytes, then one of remainingPackageBytes
        /// if that is nonzero.
        /// </summary>
        private int fullPackageCount;
        private int remainingPackageBytes;
        private int totalPackageCount;
        /// <summary>
        /// Bytes the device has acknowledged; it drives the remaining-size label, the progress bar
        /// and the time estimate.
        /// </summary>
        private long confirmedBytes;
        private Stopwatch elapsedWatch;

        public FirmwareUpgradeForm(Form owner)
        {
            // The owner form is kept because its serial port, baud combo, poll timer and receive
            // handler are all looked up from it by name later.
            ownerForm = owner;
            BuildUi();
            RefreshPortSummary();
        }

        /// <summary>
        /// While an upgrade runs or the port is not yet handed back, closing only requests
        /// cancellation and keeps the form open. Once the port is handed back, a close goes through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running || serialHooked)
            {
                // Clearing the flag makes the worker stop; its finally block then restores the
                // port on the UI thread, clearing serialHooked, after which a second close goes
                // through.
                running = false;
                AppendLog(Color.DarkOrange, "正在取消升级，请稍候...");
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        private void BuildUi()
        {
            Text = "固件升级";
            Icon icon = Branding.LoadIcon();
            if (icon != null)
            {
                Icon = icon;
            }
            StartPosition = FormStartPosition.CenterParent;
            Width = 760;
            Height = 620;
            MinimumSize = new Size(720, 560);
            Font = new Font("Microsoft YaHei UI", 9f);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.Padding = new Padding(12);
            // Fixed heights for the file row, the info grid, the progress bar and the button bar;
            // the log box takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(root);

            TableLayoutPanel fileRow = new TableLayoutPanel();
            fileRow.Dock = DockStyle.Fill;
            fileRow.ColumnCount = 4;
            fileRow.RowCount = 2;
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            fileRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            fileRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.Controls.Add(fileRow, 0, 0);

            fileRow.Controls.Add(NewLabel("固件文件"), 0, 0);
            fileBox = new TextBox();
            fileBox.ReadOnly = true;
            fileBox.Dock = DockStyle.Fill;
            fileRow.Controls.Add(fileBox, 1, 0);
            chooseButton = NewButton("选择固件");
            chooseButton.Click += delegate { ChooseFirmware(); };
            fileRow.Controls.Add(chooseButton, 2, 0);
            startButton = NewButton("开始升级");
            startButton.Click += delegate { StartUpgrade(); };
            fileRow.Controls.Add(startButton, 3, 0);

            fileRow.Controls.Add(NewLabel("偏移地址"), 0, 1);
            offsetBox = new NumericUpDown();
            offsetBox.Minimum = 0;
            offsetBox.Maximum = 100000000;
            // The offset is only passed to the .hex conversion; a .bin file is read as is and
            // ignores it.
            offsetBox.Value = 0x2000;
            offsetBox.Dock = DockStyle.Left;
            offsetBox.Width = 110;
            // A new offset changes the bytes produced from a .hex file, so that file is converted
            // again at once.
            offsetBox.ValueChanged += delegate { ReloadHexIfNeeded(); };
            fileRow.Controls.Add(offsetBox, 1, 1);
            fileRow.Controls.Add(NewLabel("单包大小"), 2, 1);
            packageSizeBox = new NumericUpDown();
            packageSizeBox.Minimum = 1;
            packageSizeBox.Maximum = 4096;
            packageSizeBox.Value = DefaultPackageSize;
            packageSizeBox.Dock = DockStyle.Fill;
            // A new package size only changes how the loaded data is split; the counts and labels
            // are recomputed without reloading the file.
            packageSizeBox.ValueChanged += delegate
            {
                packageSize = (int)packageSizeBox.Value;
                RecalculatePackageInfo();
            };
            fileRow.Controls.Add(packageSizeBox, 3, 1);

            TableLayoutPanel info = new TableLayoutPanel();
            info.Dock = DockStyle.Fill;
            info.ColumnCount = 4;
            info.RowCount = 4;
            info.Padding = new Padding(0, 4, 0, 0);
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 4; i++)
            {
                info.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            }
            root.Controls.Add(info, 0, 1);

            portValueLabel = NewValueLabel("--");
            totalSizeValueLabel = NewValueLabel("--");
            remainingSizeValueLabel = NewValueLabel("--");
            packageValueLabel = NewValueLabel("--");
            currentPackageValueLabel = NewValueLabel("--");
            estimateValueLabel = NewValueLabel("--");
            elapsedValueLabel = NewValueLabel("--");
            statusValueLabel = NewValueLabel("等待选择固件");

            AddInfoRow(info, 0, "当前串口", portValueLabel, "文件大小", totalSizeValueLabel);
            AddInfoRow(info, 1, "剩余大小", remainingSizeValueLabel, "包数", packageValueLabel);
            AddInfoRow(info, 2, "当前包", currentPackageValueLabel, "预计时间", estimateValueLabel);
            AddInfoRow(info, 3, "已用时间", elapsedValueLabel, "升级状态", statusValueLabel);

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Minimum = 0;
            // A 0–1000 range gives tenth-of-a-percent steps; UpdateProgressLabels scales confirmed
            // bytes into it.
            progressBar.Maximum = 1000;
            root.Controls.Add(progressBar, 0, 2);

            logBox = new RichTextBox();
            logBox.Dock = DockStyle.Fill;
            logBox.ReadOnly = true;
            logBox.BackColor = Color.WhiteSmoke;
            logBox.BorderStyle = BorderStyle.FixedSingle;
            logBox.Font = new Font("Consolas", 9f);
            root.Controls.Add(logBox, 0, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            root.Controls.Add(buttons, 0, 4);
            closeButton = NewButton("关闭");
            closeButton.Click += delegate { Close(); };
            buttons.Controls.Add(closeButton);
            cancelButton = NewButton("取消升级");
            // Stays disabled until SetRunningUi(true) enables it when an upgrade starts.
            cancelButton.Enabled = false;
            cancelButton.Click += delegate { CancelUpgrade(); };
            buttons.Controls.Add(cancelButton);
        }

        private static Button NewButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 86,
                Height = 30,
                Margin = new Padding(6, 4, 0, 4),
                FlatStyle = FlatStyle.System
            };
        }

        private static Label NewLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
        }

        private static Label NewValueLabel(string text)
        {
            Label label = NewLabel(text);
            label.ForeColor = Color.FromArgb(32, 72, 120);
            label.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            return label;
        }

        private static void AddInfoRow(
            TableLayoutPanel panel,
            int row,
            string leftName,
            Label leftValue,
            string rightName,
            Label rightValue)
        {
            panel.Controls.Add(NewLabel(leftName), 0, row);
            panel.Controls.Add(leftValue, 1, row);
            panel.Controls.Add(NewLabel(rightName), 2, row);
            panel.Controls.Add(rightValue, 3, row);
        }

        /// <summary>
        /// Asks for a .bin or .hex file and loads it at once; cancelling the dialog keeps the
        /// previous file and data.
        /// </summary>
        private void ChooseFirmware()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "固件文件 (*.bin;*.hex)|*.bin;*.hex|BIN 文件 (*.bin)|*.bin|HEX 文件 (*.hex)|*.hex";
                dialog.Title = "选择升级固件";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                firmwarePath = dialog.FileName;
                fileBox.Text = firmwarePath;
                LoadFirmwareFile();
            }
        }

        /// <summary>
        /// Runs on every offset change but only acts for a .hex file and never while an upgrade
        /// runs, so the data being sent is not replaced under the worker.
        /// </summary>
        private void ReloadHexIfNeeded()
        {
            if (!running && !string.IsNullOrEmpty(firmwarePath) && firmwarePath.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
            {
                LoadFirmwareFile();
            }
        }

        /// <summary>
        /// Fills firmwareData from the chosen file; a missing extension match, empty result or any
        /// read or conversion error clears firmwareData, so StartUpgrade then refuses to start.
        /// </summary>
        private void LoadFirmwareFile()
        {
            try
            {
                if (string.IsNullOrEmpty(firmwarePath))
                {
                    return;
                }
                if (firmwarePath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    firmwareData = File.ReadAllBytes(firmwarePath);
                }
                else if (firmwarePath.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
                {
                    firmwareData = HexToBin.ToBinByte(firmwarePath, (int)offsetBox.Value);
                }
                else
                {
                    throw new InvalidOperationException("只支持 .bin 或 .hex 固件文件。");
                }

                if (firmwareData == null || firmwareData.Length == 0)
                {
                    throw new InvalidOperationException("固件内容为空。");
                }
                // Progress from any earlier file does not apply to new data, so it is reset before
                // the labels are recomputed.
                confirmedBytes = 0;
                RecalculatePackageInfo();
                SetStatus("固件已载入");
                AppendLog(Color.RoyalBlue, "固件已载入: {0}", Path.GetFileName(firmwarePath));
                AppendLog(Color.RoyalBlue, "文件大小: {0}, 单包大小: {1}, 总包数: {2}", FormatBytes(firmwareData.Length), packageSize, totalPackageCount);
            }
            catch (Exception ex)
            {
                firmwareData = null;
                RecalculatePackageInfo();
                SetStatus("固件载入失败");
                AppendLog(Color.Red, "固件载入失败: {0}", ex.Message);
                MessageBox.Show(this, ex.Message, "固件载入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Re-reads the package size and splits the loaded data into full packages plus one shorter
        /// tail package; with no data, all counts go to zero and the labels to "--".
        /// </summary>
        private void RecalculatePackageInfo()
        {
            packageSize = (int)packageSizeBox.Value;
            if (firmwareData == null || firmwareData.Length == 0)
            {
                fullPackageCount = 0;
                remainingPackageBytes = 0;
                totalPackageCount = 0;
                totalSizeValueLabel.Text = "--";
                remainingSizeValueLabel.Text = "--";
                packageValueLabel.Text = "--";
                currentPackageValueLabel.Text = "--";
                estimateValueLabel.Text = "--";
                progressBar.Value = 0;
                return;
            }

            // Example: 5000 bytes at 1024 per package gives 4 full packages, a 904-byte tail and 5
            // packages in total; 4096 bytes gives 4 full packages, no tail and 4 in total.
            fullPackageCount = firmwareData.Length / packageSize;
            remainingPackageBytes = firmwareData.Length % packageSize;
            totalPackageCount = fullPackageCount + (remainingPackageBytes == 0 ? 0 : 1);
            totalSizeValueLabel.Text = FormatBytes(firmwareData.Length);
            packageValueLabel.Text = totalPackageCount + " 包";
            UpdateProgressLabels(confirmedBytes, 0);
        }

        /// <summary>
        /// Starts a background upgrade only when data is loaded and the owner's port is open; the
        /// port is taken fresh from the owner on each start, so it can change between runs.
        /// </summary>
        private void StartUpgrade()
        {
            if (running)
            {
                return;
            }
            if (firmwareData == null || firmwareData.Length == 0)
            {
                MessageBox.Show(this, "请先选择固件文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            serialPort = ReflectionAccess.GetField<SerialPort>(ownerForm, "serialPort");
            if (serialPort == null || !serialPort.IsOpen)
            {
                MessageBox.Show(this, "请先在主界面连接串口后再升级。", "串口未连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshPortSummary();
                return;
            }

            try
            {
                // The rate is saved before anything changes it, since the worker switches to
                // UpgradeBaudRate and restores this value at the end.
                originalBaudRate = serialPort.BaudRate;
                // The hook is installed before running is set, so if it throws, the catch below
                // can undo a partial hook with running still false.
                InstallSerialHook();
                running = true;
                confirmedBytes = 0;
                elapsedWatch = Stopwatch.StartNew();
                SetRunningUi(true);
                UpdateProgressLabels(0, 0);
                // Stale replies and bytes from before the start must not be taken as the device's
                // answer to the first handshake.
                ClearResponse();
                receiveBuffer.Clear();
                AppendLog(Color.Green, "开始升级，串口 {0} @ {1}", serialPort.PortName, serialPort.BaudRate);
                workerThread = new Thread(UpgradeWorker);
                // A background thread does not keep the process alive if the application exits
                // while it is still waiting.
                workerThread.IsBackground = true;
                workerThread.Start();
            }
            catch (Exception ex)
            {
                running = false;
                RestoreSerialHook();
                SetRunningUi(false);
                AppendLog(Color.Red, "启动升级失败: {0}", ex.Message);
                MessageBox.Show(this, ex.Message, "启动升级失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only clears the running flag; the worker notices within about 10 ms, since
        /// WaitForResponse and both send loops test it, and then cleans up in its finally block.
        /// </summary>
        private void CancelUpgrade()
        {
            if (!running)
            {
                return;
            }
            running = false;
            SetStatus("正在取消...");
            AppendLog(Color.DarkOrange, "用户取消升级。");
        }

        /// <summary>
        /// Worker sequence: switch baud, handshake until a 0x81 reply, send each package until
        /// accepted, then report. Every exit, whether success, timeout, cancel or exception, runs
        /// the finally that restores the baud rate and then, on the UI thread, the owner's hook and
        /// the buttons.
        /// </summary>
        private void UpgradeWorker()
        {
            bool success = false;
            try
            {
                if (!SwitchToUpgradeBaudRate())
                {
                    return;
                }

                if (!RequestUpgradeStart())
                {
                    // A false result happens either on timeout or on cancel; only when running is
                    // still set did all attempts time out, so only then is no-response reported.
                    if (running)
                    {
                        AppendLogSafe(Color.Red, "等待超时，设备无响应，任务已取消。");
                        SetStatusSafe("设备无响应");
                    }
                    return;
                }

                AppendLogSafe(Color.Green, "设备已响应，开始发送固件数据。");
                for (int i = 0; running && i < fullPackageCount; i++)
                {
                    if (!SendPackageUntilAccepted(i, packageSize))
                    {
                        return;
                    }
                }

                // The tail package is shorter, so its byte count is passed in place of
                // packageSize; BuildDataFrame still takes its start offset from index ×
                // packageSize.
                if (running && remainingPackageBytes > 0 && !SendPackageUntilAccepted(fullPackageCount, remainingPackageBytes))
                {
                    return;
                }

                // The loops also end when running is cleared, so a completed run is only reported
                // if the flag survived to this point.
                if (running)
                {
                    success = true;
                    SetStatusSafe("升级完成");
                    AppendLogSafe(Color.Green, "Flash 写入成功，升级完成。");
                }
            }
            catch (Exception ex)
            {
                SetStatusSafe("升级异常");
                AppendLogSafe(Color.Red, "升级异常: {0}", ex.Message);
            }
            finally
            {
                // The baud rate is restored on this thread because it sleeps; the hook and UI are
                // restored afterwards through the UI thread, since they touch the owner's
                // controls.
                RestoreOriginalBaudRate();
                running = false;
                BeginInvokeIfNeeded(delegate
                {
                    RestoreSerialHook();
                    SetRunningUi(false);
                    // The no-response status is kept as is; otherwise an exception status stays,
                    // and any other status left by a failed run becomes the cancelled status.
                    if (!success && statusValueLabel.Text != "设备无响应")
                    {
                        SetStatus(statusValueLabel.Text == "升级异常" ? "升级异常" : "已取消");
                    }
                    if (elapsedWatch != null)
                    {
                        elapsedWatch.Stop();
                        elapsedValueLabel.Text = FormatDuration(elapsedWatch.Elapsed);
                    }
                });
            }
        }

        /// <summary>
        /// Returns false only when the port is closed or the switch throws; returns true with no
        /// change when the port already runs at UpgradeBaudRate.
        /// </summary>
        private bool SwitchToUpgradeBaudRate()
        {
            if (serialPort == null || !serialPort.IsOpen)
            {
                SetStatusSafe("串口已断开");
                AppendLogSafe(Color.Red, "串口已断开，无法切换到升级波特率。");
                return false;
            }

            if (originalBaudRate == UpgradeBaudRate)
            {
                baudChangedForUpgrade = false;
                AppendLogSafe(Color.Green, "当前串口已经是 {0}，直接按参考版流程开始升级。", UpgradeBaudRate);
                RefreshPortSummarySafe();
                return true;
            }

            try
            {
                SetStatusSafe("切换串口到115200");
                AppendLogSafe(Color.ForestGreen, "按参考版流程切换上位机串口: {0} -> {1}", originalBaudRate, UpgradeBaudRate);
                ChangeHostBaudRate(UpgradeBaudRate);
                baudChangedForUpgrade = true;
                // After reopening, the code waits and then discards both buffers, so bytes
                // received around the switch are not parsed as a reply to the handshake.
                Thread.Sleep(300);
                ClearSerialBuffers();
                RefreshPortSummarySafe();
                AppendLogSafe(Color.ForestGreen, "串口已切换到 {0}，准备发送升级握手。", UpgradeBaudRate);
                return true;
            }
            catch (Exception ex)
            {
                SetStatusSafe("切换串口失败");
                AppendLogSafe(Color.Red, "切换串口到 {0} 失败: {1}", UpgradeBaudRate, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Puts the host back at the saved rate after a switch; failures are only logged, and the
        /// flag is cleared in the finally block either way so the restore is not repeated.
        /// </summary>
        private void RestoreOriginalBaudRate()
        {
            if (!baudChangedForUpgrade || originalBaudRate == UpgradeBaudRate)
            {
                return;
            }

            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    AppendLogSafe(Color.DarkOrange, "升级结束，按参考版流程恢复上位机串口到 {0}。", originalBaudRate);
                    ChangeHostBaudRate(originalBaudRate);
                    Thread.Sleep(300);
                    ClearSerialBuffers();
                    RefreshPortSummarySafe();
                    AppendLogSafe(Color.DarkOrange, "串口已恢复到 {0}。", originalBaudRate);
                }
            }
            catch (Exception ex)
            {
                AppendLogSafe(Color.Red, "恢复原波特率失败: {0}", ex.Message);
            }
            finally
            {
                baudChangedForUpgrade = false;
            }
        }

        /// <summary>
        /// The port is closed around the rate change and reopened only if it was open before, with
        /// short pauses around each step. The same SerialPort object is reused, so the handler
        /// attached by InstallSerialHook stays subscribed. Called from the worker thread.
        /// </summary>
        private void ChangeHostBaudRate(int baudRate)
        {
            bool wasOpen = serialPort.IsOpen;
            if (wasOpen)
            {
                serialPort.Close();
                Thread.Sleep(150);
            }

            serialPort.BaudRate = baudRate;

            if (wasOpen)
            {
                serialPort.Open();
                Thread.Sleep(150);
            }
            // Keeps the owner's baud selector showing the rate the port now uses.
            UpdateBaudCombo(baudRate);
        }

        /// <summary>
        /// Posts to the UI thread; the rate text is added to the owner's combo list if missing and
        /// then selected. When the owner has no such field, nothing happens.
        /// </summary>
        private void UpdateBaudCombo(int baudRate)
        {
            BeginInvokeIfNeeded(delegate
            {
                ComboBox baudCombo = ReflectionAccess.GetField<ComboBox>(ownerForm, "baudCombo");
                if (baudCombo == null)
                {
                    return;
                }
                string text = baudRate.ToString(CultureInfo.InvariantCulture);
                if (!baudCombo.Items.Contains(text))
                {
                    baudCombo.Items.Add(text);
                }
                baudCombo.SelectedItem = text;
            });
        }

        /// <summary>
        /// Sends the start frame up to StartRepeat times, each followed by a short wait for any
        /// 0x81 reply; the response is cleared before each write so only a reply to that attempt
        /// counts.
        /// </summary>
        private bool RequestUpgradeStart()
        {
            SetStatusSafe("请求进入升级模式");
            for (int attempt = 1; running && attempt <= StartRepeat; attempt++)
            {
                byte[] frame = BuildStartFrame();
                ClearResponse();
                WriteFrame(frame);
                // Logs only the first five attempts and then every twentieth, so up to 300
                // attempts do not flood the log.
                if (attempt <= 5 || attempt % 20 == 0)
                {
                    AppendLogSafe(Color.ForestGreen, "{0} 第 {1} 次请求刷固...", NowText(), attempt);
                }
                // The start reply is matched on command byte only, with no packet index check.
                byte[] response = WaitForResponse(0x81, null, StartTimeoutMs);
                if (response != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one package and repeats it after a timeout, a data-error status or an unknown
        /// status; it returns true on status 0x01 and false only when running is cleared.
        /// </summary>
        private bool SendPackageUntilAccepted(int index, int count)
        {
            while (running)
            {
                SetStatusSafe("发送第 " + (index + 1) + " / " + totalPackageCount + " 包");
                AppendLogSafe(Color.RoyalBlue, "{0} 已发送第 {1} 包，共 {2} 包", NowText(), index + 1, totalPackageCount);
                ClearResponse();
                WriteFrame(BuildDataFrame(index, count));
                byte[] response = WaitForResponse(0x82, index, PacketTimeoutMs);
                if (response == null)
                {
                    AppendLogSafe(Color.Red, "{0} 等待超时，重发第 {1} 包。", NowText(), index + 1);
                    continue;
                }

                // Byte 4 of a 0x82 reply is the status; a reply too short for it counts as status
                // 0 and falls to the unknown-response branch.
                byte status = response.Length > 4 ? response[4] : (byte)0;
                if (status == 0x01)
                {
                    // Example with 5000 bytes at 1024: index 2 accepted gives 3072; index 4 (the
                    // tail) gives min(5120, 5000) = 5000, so the total never exceeds the file
                    // length.
                    confirmedBytes = Math.Min((long)(index + 1) * packageSize, firmwareData.Length);
                    UpdateProgressLabelsSafe(confirmedBytes, index + 1);
                    return true;
                }

                if (status == 0x02 || status == 0x03)
                {
                    AppendLogSafe(Color.Red, "{0} 设备返回数据错误 0x{1:X2}，重发第 {2} 包。", NowText(), status, index + 1);
                }
                else
                {
                    AppendLogSafe(Color.Red, "{0} 未知响应 0x{1:X2}，重发第 {2} 包。", NowText(), status, index + 1);
                }
            }
            return false;
        }

        /// <summary>
        /// Start frame, 12 bytes: 0xF1, command 0x01, firmware length as 4 big-endian bytes,
        /// package count as 2 big-endian bytes, then 4 CRC bytes. Example: 5000 bytes and 5
        /// packages give 00 00 13 88 and 00 05.
        /// </summary>
        private byte[] BuildStartFrame()
        {
            byte[] frame = new byte[12];
            frame[0] = 0xF1;
            frame[1] = 0x01;
            frame[2] = (byte)(firmwareData.Length >> 24);
            frame[3] = (byte)(firmwareData.Length >> 16);
            frame[4] = (byte)(firmwareData.Length >> 8);
            frame[5] = (byte)(firmwareData.Length & 0xFF);
            frame[6] = (byte)(totalPackageCount >> 8);
            frame[7] = (byte)(totalPackageCount & 0xFF);
            AppendCrc(frame);
            return frame;
        }

        /// <summary>
        /// Data frame: 0xF1, command 0x02, package index as 2 big-endian bytes, count data bytes,
        /// then 4 CRC bytes. Example: tail index 4 with 904 bytes is 912 bytes long and copies from
        /// offset 4096.
        /// </summary>
        private byte[] BuildDataFrame(int index, int count)
        {
            byte[] frame = new byte[4 + count + 4];
            frame[0] = 0xF1;
            frame[1] = 0x02;
            frame[2] = (byte)(index >> 8);
            frame[3] = (byte)(index & 0xFF);
            Buffer.BlockCopy(firmwareData, index * packageSize, frame, 4, count);
            AppendCrc(frame);
            return frame;
        }

        /// <summary>
        /// The CRC covers every byte before the last four and is written into those four;
        /// IsValidFrame checks received frames the same way.
        /// </summary>
        private void AppendCrc(byte[] frame)
        {
            byte[] crc = crc32.ComputeBytes(frame, frame.Length - 4);
            frame[frame.Length - 4] = crc[0];
            frame[frame.Length - 3] = crc[1];
            frame[frame.Length - 2] = crc[2];
            frame[frame.Length - 1] = crc[3];
        }

        /// <summary>
        /// Throwing when the port is gone ends the worker through its exception path rather than
        /// letting it retry forever.
        /// </summary>
        private void WriteFrame(byte[] frame)
        {
            if (serialPort == null || !serialPort.IsOpen)
            {
                throw new InvalidOperationException("串口已断开。");
            }
            serialPort.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Polls the mailbox every 10 ms until a frame with the given command (and index, if given)
        /// appears, the timeout passes or running is cleared. A matching frame is removed from the
        /// mailbox; a non-matching one is left in place and may be overwritten.
        /// </summary>
        private byte[] WaitForResponse(byte command, int? packetIndex, int timeoutMs)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (running && timer.ElapsedMilliseconds <= timeoutMs)
            {
                byte[] response = null;
                lock (responseLock)
                {
                    if (latestResponse != null &&
                        latestResponse.Length >= 2 &&
                        latestResponse[1] == command &&
                        (!packetIndex.HasValue || PacketIndexMatches(latestResponse, packetIndex.Value)))
                    {
                        response = latestResponse;
                        latestResponse = null;
                    }
                }
                if (response != null)
                {
                    return response;
                }
                Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// The index is read big-endian from bytes 2–3, the same layout BuildDataFrame writes;
        /// frames shorter than 4 bytes never match.
        /// </summary>
        private static bool PacketIndexMatches(byte[] response, int index)
        {
            if (response.Length < 4)
            {
                return false;
            }
            int responseIndex = (response[2] << 8) | response[3];
            return responseIndex == index;
        }

        /// <summary>
        /// Takes over the owner's port. The owner's poll timer is stopped with its state saved, and
        /// the owner's private receive handler is rebuilt as a delegate and unsubscribed; that
        /// works because delegates with the same target and method compare equal. This form's
        /// parser is then attached and pending bytes are discarded.
        /// </summary>
        private void InstallSerialHook()
        {
            pollTimer = ReflectionAccess.GetField<System.Windows.Forms.Timer>(ownerForm, "pollTimer");
            if (pollTimer != null)
            {
                pollTimerWasEnabled = pollTimer.Enabled;
                pollTimer.Stop();
            }

            MethodInfo info = ownerForm.GetType().GetMethod("SerialPortOnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic);
            if (info != null)
            {
                originalSerialHandler = (SerialDataReceivedEventHandler)Delegate.CreateDelegate(typeof(SerialDataReceivedEventHandler), ownerForm, info);
                serialPort.DataReceived -= originalSerialHandler;
            }

            upgradeSerialHandler = new SerialDataReceivedEventHandler(SerialPortOnDataReceived);
            serialPort.DataReceived += upgradeSerialHandler;
            ClearSerialBuffers();
            serialHooked = true;
        }

        /// <summary>
        /// Undoes InstallSerialHook by detaching this form's handler, reattaching the owner's and
        /// restarting the timer only if it had been running. Errors are swallowed, but the finally
        /// block always clears the hook state, so the form can then close.
        /// </summary>
        private void RestoreSerialHook()
        {
            if (!serialHooked || serialPort == null)
            {
                return;
            }
            try
            {
                if (upgradeSerialHandler != null)
                {
                    serialPort.DataReceived -= upgradeSerialHandler;
                }
                if (originalSerialHandler != null)
                {
                    serialPort.DataReceived += originalSerialHandler;
                }
                if (pollTimer != null && pollTimerWasEnabled)
                {
                    pollTimer.Start();
                }
            }
            catch
            {
            }
            finally
            {
                serialHooked = false;
                originalSerialHandler = null;
                upgradeSerialHandler = null;
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. The 60 ms pause lets more of a frame arrive
        /// before all available bytes are read and parsed under the buffer lock; any read error is
        /// swallowed, so a bad read only loses those bytes.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                Thread.Sleep(60);
                SerialPort port = (SerialPort)sender;
                int count = port.BytesToRead;
                if (count <= 0)
                {
                    return;
                }
                byte[] data = new byte[count];
                port.Read(data, 0, data.Length);
                lock (receiveBuffer)
                {
                    receiveBuffer.AddRange(data);
                    ParseResponses();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extracts frames from the receive buffer. Leading bytes are skipped up to the first 0xF1,
        /// then lengths from the minimum up to 64 are tried and the first with a matching CRC is
        /// taken. Example: with 20 bytes buffered after a 0x82 head, lengths 9 through 20 are
        /// tried.
        /// </summary>
        private void ParseResponses()
        {
            while (receiveBuffer.Count >= 8)
            {
                int head = receiveBuffer.IndexOf(0xF1);
                if (head < 0)
                {
                    // With no 0xF1 anywhere the buffered bytes cannot start a frame, so they are
                    // all dropped.
                    receiveBuffer.Clear();
                    return;
                }
                if (head > 0)
                {
                    receiveBuffer.RemoveRange(0, head);
                }
                if (receiveBuffer.Count < 8)
                {
                    return;
                }

                bool consumed = false;
                // A 0x82 reply needs at least 9 bytes (header, index, status and CRC); other
                // replies need at least 8.
                int minLength = receiveBuffer[1] == 0x82 ? 9 : 8;
                int maxLength = Math.Min(receiveBuffer.Count, 64);
                for (int length = minLength; length <= maxLength; length++)
                {
                    byte[] frame = receiveBuffer.GetRange(0, length).ToArray();
                    if (IsValidFrame(frame))
                    {
                        lock (responseLock)
                        {
                            latestResponse = frame;
                        }
                        receiveBuffer.RemoveRange(0, length);
                        consumed = true;
                        break;
                    }
                }
                // With no valid frame, fewer than 65 bytes may just be an incomplete frame, so
                // parsing waits for more data. Beyond 64 bytes no frame can start here, so the
                // head byte is dropped and the search resumes at the next 0xF1.
                if (!consumed)
                {
                    if (receiveBuffer.Count > 64)
                    {
                        receiveBuffer.RemoveAt(0);
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a frame that starts with 0xF1, is at least 6 bytes long and ends with the CRC of
        /// the bytes before its last four.
        /// </summary>
        private bool IsValidFrame(byte[] frame)
        {
            if (frame == null || frame.Length < 6 || frame[0] != 0xF1)
            {
                return false;
            }
            byte[] computed = crc32.ComputeBytes(frame, frame.Length - 4);
            return frame[frame.Length - 4] == computed[0] &&
                   frame[frame.Length - 3] == computed[1] &&
                   frame[frame.Length - 2] == computed[2] &&
                   frame[frame.Length - 1] == computed[3];
        }

        /// <summary>
        /// Empties the mailbox under its lock so the next wait only sees replies that arrive after
        /// this point.
        /// </summary>
        private void ClearResponse()
        {
            lock (responseLock)
            {
                latestResponse = null;
            }
        }

        /// <summary>
        /// While running, only the cancel button is active, so the file, offset and package size
        /// cannot change under the worker; closing from the title bar is handled by OnFormClosing.
        /// </summary>
        private void SetRunningUi(bool isRunning)
        {
            chooseButton.Enabled = !isRunning;
            offsetBox.Enabled = !isRunning;
            packageSizeBox.Enabled = !isRunning;
            startButton.Enabled = !isRunning;
            cancelButton.Enabled = isRunning;
            closeButton.Enabled = !isRunning;
            RefreshPortSummary();
        }

        /// <summary>
        /// Reads the owner's port each time, so the label follows reconnects and baud changes; it
        /// touches a control, so callers off the UI thread use RefreshPortSummarySafe.
        /// </summary>
        private void RefreshPortSummary()
        {
            SerialPort port = ReflectionAccess.GetField<SerialPort>(ownerForm, "serialPort");
            if (port != null)
            {
                portValueLabel.Text = port.IsOpen ? port.PortName + " @ " + port.BaudRate : port.PortName + " 未连接";
            }
            else
            {
                portValueLabel.Text = "--";
            }
        }

        private void RefreshPortSummarySafe()
        {
            BeginInvokeIfNeeded(delegate
            {
                RefreshPortSummary();
            });
        }

        /// <summary>
        /// Discards pending input and output; errors are ignored because this is only a best-effort
        /// reset around handshakes and baud switches.
        /// </summary>
        private void ClearSerialBuffers()
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the remaining size, package counter, progress bar, elapsed time and estimate
        /// from the confirmed byte count; it does nothing when no firmware is loaded.
        /// </summary>
        private void UpdateProgressLabels(long confirmed, int currentPackage)
        {
            if (firmwareData == null || firmwareData.Length == 0)
            {
                return;
            }
            long remaining = Math.Max(0L, firmwareData.Length - confirmed);
            remainingSizeValueLabel.Text = FormatBytes(remaining);
            currentPackageValueLabel.Text = currentPackage + " / " + totalPackageCount;
            // Example: 3072 of 5000 bytes gives 3072 × 1000 / 5000 = 614 on the 0–1000 bar;
            // clamping keeps the value in the bar's range.
            progressBar.Value = (int)Math.Max(0L, Math.Min(1000L, confirmed * 1000L / firmwareData.Length));
            TimeSpan elapsed = elapsedWatch == null ? TimeSpan.Zero : elapsedWatch.Elapsed;
            elapsedValueLabel.Text = elapsed == TimeSpan.Zero ? "--" : FormatDuration(elapsed);
            estimateValueLabel.Text = EstimateRemainingTime(remaining);
        }

        /// <summary>
        /// The worker calls this after each accepted package; the labels are updated on the UI
        /// thread.
        /// </summary>
        private void UpdateProgressLabelsSafe(long confirmed, int currentPackage)
        {
            BeginInvokeIfNeeded(delegate
            {
                UpdateProgressLabels(confirmed, currentPackage);
            });
        }

        private void SetStatus(string text)
        {
            statusValueLabel.Text = text;
        }

        private void SetStatusSafe(string text)
        {
            BeginInvokeIfNeeded(delegate
            {
                SetStatus(text);
            });
        }

        /// <summary>
        /// Moving the selection to the end and setting its colour before appending makes only the
        /// new line take that colour; the colour is then reset and the view scrolled to the end.
        /// </summary>
        private void AppendLog(Color color, string format, params object[] args)
        {
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionLength = 0;
            logBox.SelectionColor = color;
            logBox.AppendText(string.Format(format, args) + Environment.NewLine);
            logBox.SelectionColor = logBox.ForeColor;
            logBox.ScrollToCaret();
        }

        private void AppendLogSafe(Color color, string format, params object[] args)
        {
            BeginInvokeIfNeeded(delegate
            {
                AppendLog(color, format, args);
            });
        }

        /// <summary>
        /// Runs the action directly on the UI thread, or posts it without waiting from other
        /// threads so the worker never blocks on the UI. It does nothing once the form is disposed,
        /// and invoke errors, such as after the handle is gone, are swallowed.
        /// </summary>
        private void BeginInvokeIfNeeded(MethodInvoker action)
        {
            if (IsDisposed)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assumes about four times the raw line time, at baud/8 bytes per second. Example: 100000
        /// bytes at 115200 baud gives 100000 / 14400 × 4 ≈ 27.8 s, shown as 28秒. It falls back to
        /// UpgradeBaudRate when no port is set.
        /// </summary>
        private string EstimateRemainingTime(long remainingBytes)
        {
            int baudRate = serialPort != null && serialPort.BaudRate > 0 ? serialPort.BaudRate : UpgradeBaudRate;
            double seconds = remainingBytes / (baudRate / 8.0) * 4.0;
            return FormatDuration(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Under one second shows "&lt;1 秒"; otherwise hours, minutes and seconds. Example: 3725 s
        /// gives 1小时02分05秒, 75 s gives 1分15秒, and 4.2 s rounds up to 5秒.
        /// </summary>
        private static string FormatDuration(TimeSpan time)
        {
            if (time.TotalSeconds < 1)
            {
                return "<1 秒";
            }
            if (time.TotalHours >= 1)
            {
                return string.Format("{0:0}小时{1:00}分{2:00}秒", Math.Floor(time.TotalHours), time.Minutes, time.Seconds);
            }
            if (time.TotalMinutes >= 1)
            {
                return string.Format("{0:0}分{1:00}秒", Math.Floor(time.TotalMinutes), time.Seconds);
            }
            return string.Format("{0:0}秒", Math.Ceiling(time.TotalSeconds));
        }

        /// <summary>
        /// Binary units with the exact byte count in parentheses. Example: 1536 gives "1.50 KB
        /// (1536 字节)", and 500 gives "500 字节".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024L)
            {
                return string.Format("{0:0.00} MB ({1} 字节)", bytes / 1024.0 / 1024.0, bytes);
            }
            if (bytes >= 1024L)
            {
                return string.Format("{0:0.00} KB ({1} 字节)", bytes / 1024.0, bytes);
            }
            return bytes + " 字节";
        }

        /// <summary>
        /// Local time of day with milliseconds in a fixed format, used to time-stamp log lines for
        /// handshake attempts and packages.
        /// </summary>
        private static string NowText()
        {
            return DateTime.Now.ToString("HH:mm:ss fff", CultureInfo.InvariantCulture);
        }
    }
}
