/*
 * Checks what the form persists under BaseDir: the config written when the form closes, which a
 * new form reads back, and named preset files, which a new form lists and the preset dialog
 * applies. A config that cannot be fully read must fall back to defaults. An old single
 * presets.json must be migrated into per-preset files and then removed. Each test reopens the form
 * through Open so that loading runs again from disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UdpSendTool.Tests
{
    public class StorageTests : FormTestBase
    {
        private string ConfigPath => Path.Combine(BaseDir, "config.json");

        /// <summary>
        /// The form's in-memory preset list, read by field name.
        /// </summary>
        private List<Preset> Presets => Field<List<Preset>>(Form, "presets");

        [Fact]
        public void Config_SavedOnCloseIsLoadedBackByANewForm()
        {
            Open();
            Field<TextBox>(Form, "txtTargetIP").Text = "127.0.0.9";
            Field<TextBox>(Form, "txtTargetPort").Text = "9100";
            Field<CheckBox>(Form, "chkHexMode").Checked = true;
            Field<Button>(Form, "btnToggleTheme").PerformClick();
            Field<Button>(Form, "btnToggleDesc").PerformClick();
            Field<Button>(Form, "btnToggleTiled").PerformClick();
            Assert.True(WaitFor(() => !Field<bool>(Form, "layoutFading")));
            Form.RemoveCommandRow(Rows[2]);
            // Removing one row leaves nine. The quotes, backslashes, newline and tab in these
            // values must survive the write and the reload unchanged.
            string[] commands = { "say \"hi\"", "C:\\temp\\x", "", "", "", "", "", "", "" };
            string[] descs = { "line1\nline2", "", "tab\there", "", "", "", "", "", "" };
            for (int i = 0; i < Rows.Count; i++)
            {
                Rows[i].InputBox.Text = commands[i];
                Rows[i].DescBox.Text = descs[i];
            }
            // Closing the form is what writes the config, so the file only exists after this call.
            CloseForm();
            Assert.True(File.Exists(ConfigPath));

            // Resetting the static theme first means the Dark result after reopening can only come
            // from the saved config.
            ThemeManager.CurrentTheme = AppTheme.Light;
            Open();
            Assert.Equal("127.0.0.9", Field<TextBox>(Form, "txtTargetIP").Text);
            Assert.Equal("9100", Field<TextBox>(Form, "txtTargetPort").Text);
            Assert.True(Field<CheckBox>(Form, "chkHexMode").Checked);
            Assert.Equal(AppTheme.Dark, ThemeManager.CurrentTheme);
            Assert.False(Field<bool>(Form, "showDescs"));
            Assert.True(Field<bool>(Form, "tiledMode"));
            Assert.Equal(FlowDirection.LeftToRight, Field<FlowLayoutPanel>(Form, "panelCommands").FlowDirection);
            Assert.Equal(commands, Rows.Select(r => r.InputBox.Text));
            Assert.Equal(descs, Rows.Select(r => r.DescBox.Text));
        }

        [Fact]
        public void Config_BrokenFileGivesDefaults()
        {
            File.WriteAllText(ConfigPath, "{ \"targetIP\": \"127.0.0.9\", \"targetPort\": 99999999999, \"commands\": [\"x\"] }");
            Open();

            Assert.Equal("127.0.0.1", Field<TextBox>(Form, "txtTargetIP").Text);
            Assert.Equal("8080", Field<TextBox>(Form, "txtTargetPort").Text);
            Assert.Equal(10, Rows.Count);
            Assert.All(Rows, r => Assert.Equal("", r.InputBox.Text));
        }

        [Fact]
        public void Presets_SavedToSanitisedFileListedByNewFormAndLoadedFromDialog()
        {
            Open();
            Field<TextBox>(Form, "txtTargetPort").Text = "7001";
            Field<CheckBox>(Form, "chkHexMode").Checked = true;
            Rows[0].InputBox.Text = "a \"quoted\" cmd";
            Rows[0].DescBox.Text = "first";
            // The slash in "lab/bench" is turned into an underscore in the file name, while the
            // preset's Name keeps the slash.
            Call(Form, "SavePreset", Form.CaptureCurrentPreset("lab/bench"));
            Assert.True(File.Exists(Path.Combine(BaseDir, "presets", "lab_bench.json")));
            CloseForm();
            // Deleting the config makes the new form start from defaults, so port 8080 below shows
            // that the preset has not been applied yet.
            File.Delete(ConfigPath);

            Open();
            var preset = Assert.Single(Presets);
            Assert.Equal("lab/bench", preset.Name);
            Assert.Equal("8080", Field<TextBox>(Form, "txtTargetPort").Text);

            using (var dialog = new PresetNameDialog(Form, Presets))
            {
                dialog.Show();
                dialog.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                // Loading sets IsLoad and applies the preset to the form before the dialog is
                // disposed.
                ButtonOf(dialog, "载入").PerformClick();
                Assert.True(dialog.IsLoad);
            }
            Assert.Equal("7001", Field<TextBox>(Form, "txtTargetPort").Text);
            Assert.True(Field<CheckBox>(Form, "chkHexMode").Checked);
            Assert.Equal(10, Rows.Count);
            Assert.Equal("a \"quoted\" cmd", Rows[0].InputBox.Text);
            Assert.Equal("first", Rows[0].DescBox.Text);
            // The loaded rows are renumbered from 01, as after any other row change.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString("D2")), Rows.Select(Number));
            Assert.Contains("[系统] 已载入预设: lab/bench", Log);
        }

        [Fact]
        public void Presets_OldPresetsJsonIsSplitIntoPresetFilesAndDeleted()
        {
            string oldPath = Path.Combine(BaseDir, "presets.json");
            // The first entry has no descs, so presets without descriptions must still load. The
            // order of the old file is kept in the list.
            File.WriteAllText(oldPath, "{ \"presets\": [\n" +
                "  { \"name\": \"one\", \"targetIP\": \"127.0.0.1\", \"targetPort\": 7001, \"commands\": [\"{x}\"] },\n" +
                "  { \"name\": \"two\", \"targetIP\": \"127.0.0.1\", \"targetPort\": 7002, \"commands\": [\"y\"], \"descs\": [\"d\"] }\n] }");
            Open();

            // Migration deletes the old file after writing one file per preset, named after the
            // preset.
            Assert.False(File.Exists(oldPath));
            Assert.Equal(new[] { "one", "two" }, Presets.Select(p => p.Name));
            Assert.Equal(new[] { "{x}" }, Presets[0].Commands);
            Assert.Equal(7002, Presets[1].TargetPort);
            Assert.True(File.Exists(Path.Combine(BaseDir, "presets", "one.json")));
            Assert.True(File.Exists(Path.Combine(BaseDir, "presets", "two.json")));
        }
    }
}
