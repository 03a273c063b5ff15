/*
 * Opens the main form with no saved config and drives it the way a user would, by clicking buttons
 * and editing text. Real loopback UdpClient peers send to the form and receive from it. Each check
 * that depends on the form's asynchronous socket or animation polls with WaitFor rather than
 * asserting at once. Private fields are reached by name through Field, so renaming one breaks
 * these tests. The log text is checked for the exact prefixes the form writes.
 */
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace UdpSendTool.Tests
{
    public class MainFormTests : FormTestBase
    {
        [Fact]
        public void Start_WithoutConfig_HasTenNumberedRowsAndReceivesOnPort9000()
        {
            Open();

            // Rows are numbered from 01 with two digits, so ten rows give 01 through 10.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i.ToString("D2")), Rows.Select(Number));
            // The form's single shared client must already be bound to local port 9000 when the
            // form opens.
            var client = Field<UdpClient>(Form, "sharedUdpClient");
            Assert.Equal(9000, ((IPEndPoint)client.Client.LocalEndPoint).Port);
        }

        [Fact]
        public void Send_TextGoesOutAsUtf8AndHexInputAsBytes()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Open();
                Field<TextBox>(Form, "txtTargetPort").Text = ((IPEndPoint)peer.Client.LocalEndPoint).Port.ToString();
                // Each case pairs an input with the exact bytes expected and the log line. "01 02
                // ff" and "0x0A" are sent as raw bytes and logged as uppercase hex even though hex
                // mode is off. "ABC" still goes out as UTF-8 text.
                var cases = new[]
                {
                    ("hello 你好", Encoding.UTF8.GetBytes("hello 你好"), "[发送] STR: [hello 你好]"),
                    ("01 02 ff", new byte[] { 1, 2, 255 }, "[发送] HEX: [01 02 FF]"),
                    ("0x0A", new byte[] { 10 }, "[发送] HEX: [0A]"),
                    ("ABC", Encoding.UTF8.GetBytes("ABC"), "[发送] STR: [ABC]")
                };
                foreach (var (input, bytes, logged) in cases)
                {
                    Rows[0].InputBox.Text = input;
                    Rows[0].SendButton.PerformClick();
                    // The send completes asynchronously, so the test waits for the datagram before
                    // reading it. The input is passed as the failure message so the failing case
                    // is named.
                    Assert.True(WaitFor(() => peer.Available > 0), input);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal(bytes, peer.Receive(ref from));
                    // A source port of 9000 shows that sends go out through the same socket that
                    // receives.
                    Assert.Equal(9000, from.Port);
                    Assert.True(WaitFor(() => Log.Contains(logged)), Log);
                }
            }
        }

        [Fact]
        public void Send_BadTargetOrNonHexInHexMode_LogsErrorAndSendsNothing()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Open();
                var ip = Field<TextBox>(Form, "txtTargetIP");
                var port = Field<TextBox>(Form, "txtTargetPort");
                string peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port.ToString();
                Rows[0].InputBox.Text = "hello";
                // The cases are an empty IP, a malformed IP, port 65536 (one past the largest
                // valid port) and non-hex text with hex mode on. The message names row 1 for
                // Rows[0], so row numbers in errors start at 1.
                var cases = new[]
                {
                    ("", peerPort, false, "[错误] 行 1: 配置错误 - 目标 IP 不能为空"),
                    ("not-an-ip", peerPort, false, "[错误] 行 1: 配置错误 - 无效的 IP 地址格式"),
                    ("127.0.0.1", "65536", false, "[错误] 行 1: 配置错误 - 端口号必须是 1-65535 之间的整数"),
                    ("127.0.0.1", peerPort, true, "[错误] 十六进制模式下，输入格式无效")
                };
                foreach (var (targetIp, targetPort, hex, logged) in cases)
                {
                    // The log is cleared before each case so that the expected error must come
                    // from this click and not an earlier one.
                    Field<RichTextBox>(Form, "txtLog").Clear();
                    ip.Text = targetIp;
                    port.Text = targetPort;
                    Field<CheckBox>(Form, "chkHexMode").Checked = hex;
                    Rows[0].SendButton.PerformClick();
                    Assert.True(WaitFor(() => Log.Contains(logged)), Log);
                }
                // The pause gives any stray datagram time to arrive before the test asserts that
                // none did and that no send was logged.
                Pump(200);
                Assert.Equal(0, peer.Available);
                Assert.DoesNotContain("[发送]", Log);
            }
        }

        [Fact]
        public void Receive_LogsTextWithUnicodeEscapesDecodedAndBinaryOrHexModeAsHex()
        {
            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Open();
                var port9000 = new IPEndPoint(IPAddress.Loopback, 9000);
                // The payload holds literal backslash-u escapes, which the receiver must decode
                // into the characters they name before logging it as text.
                byte[] text = Encoding.UTF8.GetBytes("hi \\u4f60\\u597d");
                sender.Send(text, text.Length, port9000);
                Assert.True(WaitFor(() => Log.Contains("[接收] STR: [hi 你好]")), Log);

                // Bytes 01 and 02 are not printable, so this packet is logged as hex even with hex
                // mode off.
                sender.Send(new byte[] { 1, 2, 0x41 }, 3, port9000);
                Assert.True(WaitFor(() => Log.Contains("[接收] HEX: [01 02 41]")), Log);

                // With hex mode on, even printable bytes such as 'a' and 'b' are logged as hex.
                Field<CheckBox>(Form, "chkHexMode").Checked = true;
                sender.Send(new byte[] { 0x61, 0x62 }, 2, port9000);
                Assert.True(WaitFor(() => Log.Contains("[接收] HEX: [61 62]")), Log);
            }
        }

        [Fact]
        public void Rows_AddRemoveAndDrag_ReorderAndRenumberEveryRow()
        {
            Open();
            ButtonOf(Form, "+ 添加新行").PerformClick();
            Assert.Equal(11, Rows.Count);
            for (int i = 0; i < Rows.Count; i++) Rows[i].InputBox.Text = "r" + (i + 1);

            // Removing the second row drops r2 and renumbers the rest from 01.
            Form.RemoveCommandRow(Rows[1]);
            AssertRows("r1", "r3", "r4", "r5", "r6", "r7", "r8", "r9", "r10", "r11");

            // Dragging the first row over the third row puts it at that row's index: r1,r3,r4
            // becomes r3,r4,r1.
            Form.StartDrag(Rows[0]);
            Form.DragOverRow(Rows[2]);
            Form.EndDrag(Rows[0]);
            AssertRows("r3", "r4", "r1", "r5", "r6", "r7", "r8", "r9", "r10", "r11");
        }

        private void AssertRows(params string[] texts)
        {
            Assert.Equal(texts, Rows.Select(r => r.InputBox.Text));
            var panel = Field<FlowLayoutPanel>(Form, "panelCommands");
            // The Rows list must stay in the same order as the panel's child controls, or the
            // reorder would show only in one of them.
            Assert.Equal(Rows.Select(r => r.Container), panel.Controls.Cast<Control>());
            Assert.Equal(Enumerable.Range(1, texts.Length).Select(i => i.ToString("D2")), Rows.Select(Number));
            // Every row, including the moved ones, must still show the description placeholder.
            Assert.All(Rows, r => Assert.Equal("说明（可选）", Field<Label>(r, "descPlaceholder").Text));
        }

        [Fact]
        public void Layout_DescriptionToggleAndTiledModeSwitchThePanel()
        {
            Open();
            var toggleDesc = Field<Button>(Form, "btnToggleDesc");
            var toggleTiled = Field<Button>(Form, "btnToggleTiled");
            var panel = Field<FlowLayoutPanel>(Form, "panelCommands");

            toggleDesc.PerformClick();
            Assert.Equal("显示说明", toggleDesc.Text);
            Assert.All(Rows, r => Assert.False(r.DescBox.Visible));
            toggleDesc.PerformClick();
            Assert.Equal("隐藏说明", toggleDesc.Text);
            Assert.All(Rows, r => Assert.True(r.DescBox.Visible));

            toggleTiled.PerformClick();
            // The switch to tiled mode is animated, so the test waits until layoutFading clears
            // before checking the panel.
            Assert.True(WaitFor(() => !Field<bool>(Form, "layoutFading")));
            Assert.Equal(FlowDirection.LeftToRight, panel.FlowDirection);
            Assert.True(panel.WrapContents);
            Assert.Equal("列表模式", toggleTiled.Text);
            Assert.False(toggleDesc.Enabled);
            // Tiled mode hides descriptions and disables their toggle. Switching back shows them
            // again because showDescs was left true.
            Assert.All(Rows, r => Assert.False(r.DescBox.Visible));

            toggleTiled.PerformClick();
            Assert.True(WaitFor(() => !Field<bool>(Form, "layoutFading")));
            Assert.Equal(FlowDirection.TopDown, panel.FlowDirection);
            Assert.False(panel.WrapContents);
            Assert.True(toggleDesc.Enabled);
            Assert.All(Rows, r => Assert.True(r.DescBox.Visible));
        }

        [Fact]
        public void Theme_ToggleRecoloursFormAndRows()
        {
            Open();
            var toggle = Field<Button>(Form, "btnToggleTheme");

            toggle.PerformClick();
            Assert.Equal(AppTheme.Dark, ThemeManager.CurrentTheme);
            Assert.Equal("☀ 明亮", toggle.Text);
            // Colours are compared through ToArgb because Color equality also compares names, and
            // a known colour would not equal the same RGB value.
            Assert.Equal(Color.FromArgb(30, 30, 30).ToArgb(), Form.BackColor.ToArgb());
            Assert.All(Rows, r => Assert.Equal(Color.FromArgb(45, 45, 45).ToArgb(), r.Container.BackColor.ToArgb()));
            Assert.All(Rows, r => Assert.Equal(Color.FromArgb(55, 55, 55).ToArgb(), r.InputBox.BackColor.ToArgb()));

            // A second click switches back to light and restores the light colours.
            toggle.PerformClick();
            Assert.Equal(AppTheme.Light, ThemeManager.CurrentTheme);
            Assert.Equal("🌙 暗黑", toggle.Text);
            Assert.Equal(Color.FromArgb(250, 250, 250).ToArgb(), Form.BackColor.ToArgb());
            Assert.All(Rows, r => Assert.Equal(Color.White.ToArgb(), r.Container.BackColor.ToArgb()));
        }
    }
}
