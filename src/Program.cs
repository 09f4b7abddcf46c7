/*
 * Starts a WinForms tool by loading a separate executable from this program's directory. It
 * creates that executable's main form through reflection, retitles it, sets its icon and adds a
 * firmware-upgrade button before running it. With a --smoke-test argument, Main repeats the same
 * load, branding and injection without showing any window, and writes a one-line result to a text
 * file instead. FindOriginalExecutable supplies the path in both modes. Branding sets the title
 * and icon, and UpgradeInjector adds the button at most once, placing it in a toolbar found in the
 * loaded form's control tree.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace NDIRSensorUpgradeHost
{
    internal static class Program
    {
        internal const string AppTitle = "misarel";
        internal const string IconFileName = "eltenex.ico";

        [STAThread]
        private static void Main(string[] args)
        {
            // Only the first argument is checked, case-insensitively; otherwise the normal
            // windowed path runs.
            if (args.Length > 0 && args[0].Equals("--smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    SmokeTest();
                }
                catch (Exception ex)
                {
                    WriteSmokeResult("fatal: " + ex);
                }
                // Smoke mode never starts a message loop, so its outcome is reported only through
                // the result file.
                return;
            }

            // These must run before any form is created, so they come ahead of instantiating the
            // loaded form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                string originalPath = FindOriginalExecutable();
                if (originalPath == null)
                {
                    MessageBox.Show("未找到原始程序 NDIR Sensor Evaluation Tool.original.exe，请确认它与当前程序在同一目录。", "升级组件加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                Assembly originalAssembly = Assembly.LoadFrom(originalPath);
                // Passing true makes GetType throw when the type is absent, which lands in the
                // catch below and shows the failure message.
                Type mainFormType = originalAssembly.GetType("NDIRSensorTool.MainForm", true);
                // Activator.CreateInstance(Type) needs a public parameterless constructor and
                // throws otherwise, also reaching the catch.
                Form mainForm = (Form)Activator.CreateInstance(mainFormType);

                // Branding and injection both finish before Application.Run, so the form appears
                // already retitled and carrying the button.
                Branding.Apply(mainForm);
                UpgradeInjector.Inject(mainForm);
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动原始程序失败：" + ex.Message, "升级组件加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Candidates are checked in array order in the base directory and the first existing one
        /// wins; for example, if the .original and .bak files both exist, .original is used.
        /// Returns null when none exists.
        /// </summary>
        private static string FindOriginalExecutable()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new String[] {
                "NDIR Sensor Evaluation Tool.original.exe",
                "NDIR Sensor Evaluation Tool.base.exe",
                "NDIR Sensor Evaluation Tool.bak.exe"
            };

            foreach (string name in candidates)
            {
                string path = Path.Combine(baseDir, name);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        private static void SmokeTest()
        {
            try
            {
                string originalPath = FindOriginalExecutable();
                if (originalPath == null)
                {
                    WriteSmokeResult("missing original");
                    return;
                }

                Assembly originalAssembly = Assembly.LoadFrom(originalPath);
                Type mainFormType = originalAssembly.GetType("NDIRSensorTool.MainForm", true);
                // The form is disposed at the end of the block and never shown, so the test covers
                // only construction, branding and injection.
                using (Form mainForm = (Form)Activator.CreateInstance(mainFormType))
                {
                    Branding.Apply(mainForm);
                    UpgradeInjector.Inject(mainForm);
                    Button button = UpgradeInjector.FindControlByName<Button>(mainForm, "iapUpgradeButton");
                    // Produces "button missing", or "button ok: " followed by the button text and
                    // the form title.
                    WriteSmokeResult(button == null ? "button missing" : "button ok: " + button.Text + "; title: " + mainForm.Text);
                }
            }
            catch (Exception ex)
            {
                WriteSmokeResult("error: " + ex);
            }
        }

        /// <summary>
        /// Writes to the base directory first and falls back to the temp folder. The loop stops
        /// after the first successful write, so at most one file is written, and if both writes
        /// fail the result is dropped.
        /// </summary>
        private static void WriteSmokeResult(string text)
        {
            string[] paths = new String[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smoke-result.txt"),
                Path.Combine(Path.GetTempPath(), "ndir-iap-smoke-result.txt")
            };

            foreach (string path in paths)
            {
                try
                {
                    File.WriteAllText(path, text, Encoding.UTF8);
                }
                catch
                {
                    continue;
                }
                break;
            }
        }
    }

    internal static class Branding
    {
        /// <summary>
        /// Replaces the title even when no icon loads; if LoadIcon returns null, the form keeps its
        /// current icon.
        /// </summary>
        public static void Apply(Form form)
        {
            if (form == null)
            {
                return;
            }

            form.Text = Program.AppTitle;
            System.Drawing.Icon icon = LoadIcon();
            if (icon != null)
            {
                form.Icon = icon;
            }
        }

        public static System.Drawing.Icon LoadIcon()
        {
            string localIcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Program.IconFileName);
            if (File.Exists(localIcon))
            {
                try
                {
                    // If the icon file cannot be read, control falls through to the executable's
                    // associated icon instead of failing.
                    return new System.Drawing.Icon(localIcon);
                }
                catch
                {
                }
            }

            try
            {
                // Uses this host's own executable path, not the loaded assembly's path.
                return System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }
    }

    public static class UpgradeInjector
    {
        public static void Inject(Form mainForm)
        {
            if (mainForm == null)
            {
                return;
            }

            // Searching by the button's name makes repeated calls add no duplicate; the smoke test
            // finds the button by the same name.
            if (FindControlByName<Button>(mainForm, "iapUpgradeButton") != null)
            {
                return;
            }

            FlowLayoutPanel toolbar = FindToolbar(mainForm);
            if (toolbar == null)
            {
                // Without a toolbar, no button is added; the smoke test then reports "button
                // missing".
                return;
            }

            Button upgradeButton = new Button();
            upgradeButton.Name = "iapUpgradeButton";
            upgradeButton.Text = "升级固件";
            upgradeButton.Width = 92;
            upgradeButton.Height = 30;
            upgradeButton.Margin = new Padding(8, 38, 0, 0);
            upgradeButton.FlatStyle = FlatStyle.System;
            upgradeButton.Click += delegate
            {
                // Each click creates a new dialog owned by the main form, shows it modally and
                // disposes it once it closes.
                using (FirmwareUpgradeForm dialog = new FirmwareUpgradeForm(mainForm))
                {
                    dialog.ShowDialog(mainForm);
                }
            };

            toolbar.Controls.Add(upgradeButton);
        }

        /// <summary>
        /// Searches depth-first, testing the root before its children, in Controls order. A control
        /// with the right name but the wrong type is skipped and the search continues into its
        /// children. The name comparison is ordinal and case-sensitive.
        /// </summary>
        public static T FindControlByName<T>(Control root, string name) where T : Control
        {
            if (root == null)
            {
                return null;
            }

            T typed = root as T;
            if (typed != null && String.Equals(root.Name, name, StringComparison.Ordinal))
            {
                return typed;
            }

            foreach (Control child in root.Controls)
            {
                T found = FindControlByName<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the parent of the form's portCombo field when that parent is a FlowLayoutPanel.
        /// Otherwise it falls back to the first FlowLayoutPanel found depth-first, which may be a
        /// different panel.
        /// </summary>
        private static FlowLayoutPanel FindToolbar(Form mainForm)
        {
            ComboBox portCombo = ReflectionAccess.GetField<ComboBox>(mainForm, "portCombo");
            if (portCombo != null && portCombo.Parent is FlowLayoutPanel)
            {
                return (FlowLayoutPanel)portCombo.Parent;
            }

            return FindFirstFlowLayoutPanel(mainForm);
        }

        /// <summary>
        /// Unlike FindControlByName, this has no null check on root; Inject rejects a null form
        /// before the search reaches here.
        /// </summary>
        private static FlowLayoutPanel FindFirstFlowLayoutPanel(Control root)
        {
            FlowLayoutPanel panel = root as FlowLayoutPanel;
            if (panel != null)
            {
                return panel;
            }

            foreach (Control child in root.Controls)
            {
                panel = FindFirstFlowLayoutPanel(child);
                if (panel != null)
                {
                    return panel;
                }
            }

            return null;
        }
    }
}
