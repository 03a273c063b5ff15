/*
 * Drives the two dialogs directly: the content editor's rich text box is reformatted and
 * recompacted through its buttons, and its confirm button must hand the edited text back through
 * Content.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace UdpSendTool.Tests
{
    public class DialogTests : FormTestBase
    {
        [Fact]
        public void EditDialog_FormatsAndCompactsJsonKeepingStringsAndHandsTextBack()
        {
            // The compact input holds an escaped backslash, a key with a space and a string with a
            // comma and braces. Formatting must leave string contents untouched, and compacting
            // must restore the exact original.
            const string compact = "{\"p\":\"C:\\\\\",\"a b\":[1,2],\"c\":\"x, {y}\"}";
            using (var dialog = new ContentEditDialog(compact))
            {
                dialog.Show();
                var text = dialog.Controls.OfType<RichTextBox>().Single();

                ButtonOf(dialog, "JSON 格式化").PerformClick();
                Assert.Equal("{\n  \"p\": \"C:\\\\\",\n  \"a b\": [\n    1,\n    2\n  ],\n  \"c\": \"x, {y}\"\n}", text.Text.Replace("\r\n", "\n"));

                ButtonOf(dialog, "JSON 压缩").PerformClick();
                Assert.Equal(compact, text.Text);

                text.Text = "edited";
                ButtonOf(dialog, "确定").PerformClick();
                Assert.Equal("edited", dialog.Content);
            }
        }

        [Fact]
        public void About_ShowsAssemblyVersion()
        {
            using (var dialog = new AboutDialog())
                Assert.Contains(dialog.Controls.OfType<Label>(), l => l.Text == "v1.0.0.0");
        }
    }
}
