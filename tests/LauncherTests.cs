using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NDIRSensorUpgradeHost.Tests
{
    public class LauncherTests
    {
        private static readonly string outputFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void SmokeTestReportsTheBrandedToolOrTheMissingOriginal()
        {
            // Only the launcher is copied here, so the tool it looks for beside itself is absent.
            string alone = Path.Combine(Path.GetTempPath(), "ndir-iap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(alone);
            File.Copy(Path.Combine(outputFolder, "NDIRSensorUpgradeHost.exe"), Path.Combine(alone, "NDIRSensorUpgradeHost.exe"));

            // The result is read from smoke-result.txt in the folder the launcher ran from.
            Assert.Equal("button ok: 升级固件; title: misarel", RunSmokeTest(outputFolder));
            Assert.Equal("missing original", RunSmokeTest(alone));
            Directory.Delete(alone, true);
        }

        [Fact]
        public void InjectAddsOneButtonBesideThePortCombo()
        {
            using (Form mainForm = CreateToolForm())
            {
                // A second Inject must not add a second button; the name iapUpgradeButton is what
                // the assertion counts.
                UpgradeInjector.Inject(mainForm);
                UpgradeInjector.Inject(mainForm);

                // The button goes into the toolbar that holds portCombo.
                Control toolbar = ReflectionAccess.GetField<ComboBox>(mainForm, "portCombo").Parent;
                Assert.Single(toolbar.Controls.OfType<Button>(), b => b.Name == "iapUpgradeButton");
            }
        }

        [Fact]
        public void InjectFallsBackToTheFirstFlowLayoutPanel()
        {
            using (FormWithoutPortToolbar mainForm = new FormWithoutPortToolbar())
            {
                // portCombo's parent here is a plain Panel, so the button goes into the first
                // FlowLayoutPanel in Controls order, never the second.
                UpgradeInjector.Inject(mainForm);

                Assert.NotNull(UpgradeInjector.FindControlByName<Button>(mainForm.First, "iapUpgradeButton"));
                Assert.Null(UpgradeInjector.FindControlByName<Button>(mainForm.Second, "iapUpgradeButton"));
            }
        }

        /// <summary>
        /// Loads the tool stand-in beside the tests and creates its main form, as Program does.
        /// </summary>
        internal static Form CreateToolForm()
        {
            Assembly tool = Assembly.LoadFrom(Path.Combine(outputFolder, "NDIR Sensor Evaluation Tool.original.exe"));
            // throwOnError is true, so a missing type fails here instead of as a null cast.
            return (Form)Activator.CreateInstance(tool.GetType("NDIRSensorTool.MainForm", true));
        }

        private static string RunSmokeTest(string folder)
        {
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "NDIRSensorUpgradeHost.exe") + "\" --smoke-test") { UseShellExecute = false }))
            {
                // The process gets 60 s under mono before the test fails.
                Assert.True(process.WaitForExit(60000), "the smoke test did not end");
            }
            return File.ReadAllText(Path.Combine(folder, "smoke-result.txt"));
        }

        private sealed class FormWithoutPortToolbar : Form
        {
            public readonly FlowLayoutPanel First = new FlowLayoutPanel();
            public readonly FlowLayoutPanel Second = new FlowLayoutPanel();
            /// <summary>
            /// This field carries the tool's field name so a lookup by name finds it.
            /// </summary>
            private readonly ComboBox portCombo = new ComboBox();

            public FormWithoutPortToolbar()
            {
                Panel portPanel = new Panel();
                portPanel.Controls.Add(portCombo);
                Controls.Add(portPanel);
                Controls.Add(First);
                Controls.Add(Second);
            }
        }
    }
}
