/*
 * Checks what the form shows on start and what it keeps under the current user's registry key: the
 * upgrade file's folder and name, and the port. These are read at start, written with defaults
 * when the key is missing, and saved when a file or port is chosen. The key is shared by every
 * test and outlives them, so most tests set or delete the values they start from.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using SPARKPCSoftLoader;
using Xunit;

namespace LoaderTests
{
    public class StartTests
    {
        const string SubKeyUpgradeFile = "Software\\GARVIRO\\PM700";

        [Fact]
        public void StartShowsTheVersionAndRestoresTheFileAndPort()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKeyUpgradeFile))
            {
                key.SetValue("path", "/tmp/firmware/");
                key.SetValue("name", "pm700.bin");
                // COM2 is one of the two names the port lists, so the combo box can select it even
                // though it cannot be opened.
                key.SetValue("port", "COM2");
            }

            using (Form form = TestLoader.ShowForm())
            {
                // The title must end in V and a three-part version, such as V1.4.0.
                Assert.Matches(new Regex(@"^ProMark 700 Loader V\d+\.\d+\.\d+$"), form.Text);
                Assert.Equal("pm700.bin", TestLoader.Field<Label>(form, "label_upgradeFile").Text);
                Assert.Equal("COM2", TestLoader.Field<ComboBox>(form, "comboBox_Port").SelectedItem);
                Assert.NotNull(TestLoader.Field<Label>(form, "label_logo").Image);
            }
        }

        [Fact]
        public void FirstStartCreatesTheKeyWithDefaults()
        {
            // With false, a missing key throws nothing, so the test also runs on a machine where
            // the form never started.
            Registry.CurrentUser.DeleteSubKeyTree(SubKeyUpgradeFile, false);

            using (Form form = TestLoader.ShowForm())
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile))
            {
                Assert.Equal("C:\\", key.GetValue("path"));
                Assert.Equal("", key.GetValue("name"));
                Assert.Equal("COM1", key.GetValue("port"));
                Assert.Equal("COM1", TestLoader.Field<ComboBox>(form, "comboBox_Port").SelectedItem);
            }
        }

        [Fact]
        public void ChosenUpgradeFileIsShownAndSaved()
        {
            // The saved path is expected to keep the trailing separator, so the folder is compared
            // with it.
            string folder = TestLoader.NewFolder() + Path.DirectorySeparatorChar;
            using (Form form = TestLoader.ShowForm())
            {
                OpenFileDialog dialog = TestLoader.Field<OpenFileDialog>(form, "openFileDialog_UpgradeFile");
                dialog.FileName = folder + "chosen.bin";
                // Raising FileOk by reflection runs the form's handler without showing the dialog.
                TestLoader.Call(dialog, "OnFileOk", new CancelEventArgs());
                Assert.Equal("chosen.bin", TestLoader.Field<Label>(form, "label_upgradeFile").Text);
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile))
            {
                Assert.Equal(folder, key.GetValue("path"));
                Assert.Equal("chosen.bin", key.GetValue("name"));
            }
        }

        [Fact]
        public void ChosenPortIsSaved()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKeyUpgradeFile))
                key.SetValue("port", "COM1");
            using (Form form = TestLoader.ShowForm())
            {
                ComboBox ports = TestLoader.Field<ComboBox>(form, "comboBox_Port");
                ports.SelectedItem = "COM2";
                // Setting SelectedItem in code does not raise SelectionChangeCommitted, so it is
                // raised by reflection.
                TestLoader.Call(ports, "OnSelectionChangeCommitted", EventArgs.Empty);
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile))
                Assert.Equal("COM2", key.GetValue("port"));
        }

        [Fact]
        public void StartWithNoPortSelectedUsesTheRememberedPort()
        {
            TestLoader.SetReceiver();
            // The descriptor names only a BD firmware.
            string file = TestLoader.UpgradeFile("BD=bd.bin,5.3", "bd.bin", "board");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKeyUpgradeFile))
            {
                key.SetValue("path", Path.GetDirectoryName(file) + Path.DirectorySeparatorChar);
                key.SetValue("name", Path.GetFileName(file));
            }
            using (MainForm form = TestLoader.ShowForm())
            {
                TestLoader.Field<SerialPort>(form, "serialPort_com").PortName = "COM1";
                // No port is selected in the combo box, while the form's port is already COM1.
                TestLoader.Field<ComboBox>(form, "comboBox_Port").SelectedIndex = -1;

                // Answers each message box with No and collects one entry per box shown. One box
                // is expected, after which the label reports the cancel and the start button is
                // enabled again.
                List<string> boxes = TestLoader.AnswerMessageBoxes(DialogResult.No,
                    () => TestLoader.Call(form, "buttonStart_Click", null, EventArgs.Empty));

                Assert.Equal(new[] { "ProMark 700 Loader" }, boxes);
                Assert.Equal("Upgrade canceled by the user.", TestLoader.Field<Label>(form, "label_upgradeState").Text);
                Assert.True(TestLoader.Field<Button>(form, "button_start").Enabled);
            }
        }
    }
}
