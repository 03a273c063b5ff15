/*
 * Builds a fixed-size "about" dialog, centred on its parent, that shows the tool name, the version
 * from AppVersion.Full, an author line, a clickable web link and an OK button, all coloured from
 * ThemeManager. DpiHelper is initialized first, before any of its S, Sz or Pt calls, and every
 * position and size below goes through those calls so the layout scales with screen DPI. If the
 * embedded icon cannot be loaded or the link cannot be opened, the error is swallowed and the
 * dialog still works.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace UdpSendTool
{
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            DpiHelper.Initialize(this);
            this.Text = "关于";
            this.Size = DpiHelper.Sz(350, 250);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = ThemeManager.BackgroundColor;
            this.Font = new Font("Microsoft YaHei", 9F);

            // A missing resource gives a null stream, so the form keeps its default icon. The
            // empty catch ignores any failure while building the Icon, so the dialog still opens.
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("UdpSendTool.app.ico"))
                {
                    if (stream != null)
                    {
                        this.Icon = new Icon(stream);
                    }
                }
            }
            catch { }

            // This width matches the form's scaled width. Labels placed at x=0 with this width
            // therefore get centred across the whole dialog by their MiddleCenter alignment.
            int contentWidth = DpiHelper.S(350);

            Label lblTitle = new Label
            {
                Text = "UDP 发送工具",
                Location = new Point(0, DpiHelper.S(20)),
                Size = new Size(contentWidth, DpiHelper.S(25)),
                Font = new Font("Microsoft YaHei", 14F, FontStyle.Bold),
                ForeColor = ThemeManager.TitleColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };

            Label lblVersion = new Label
            {
                Text = AppVersion.Full,
                Location = new Point(0, DpiHelper.S(50)),
                Size = new Size(contentWidth, DpiHelper.S(18)),
                Font = new Font("Microsoft YaHei", 8.5F),
                ForeColor = ThemeManager.SecondaryTextColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // A one-unit-high panel serves as a horizontal rule. It starts at x 30 and is 290
            // wide, which leaves 30 units on each side of the 350-unit form (30 + 290 + 30 = 350).
            Panel separator = new Panel
            {
                Location = DpiHelper.Pt(30, 78),
                Size = DpiHelper.Sz(290, 1),
                BackColor = ThemeManager.SeparatorColor
            };

            Label lblAuthor = new Label
            {
                Text = "作者：张三",
                Location = new Point(0, DpiHelper.S(92)),
                Size = new Size(contentWidth, DpiHelper.S(20)),
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = ThemeManager.TextColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };

            LinkLabel lnkWebsite = new LinkLabel
            {
                Text = "https://www.sample-author.example/",
                Location = new Point(0, DpiHelper.S(118)),
                Size = new Size(contentWidth, DpiHelper.S(18)),
                Font = new Font("Microsoft YaHei", 8.5F),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Color.FromArgb(0, 123, 255)
            };
            // UseShellExecute = true hands the address to the shell, which opens it with the
            // default handler. Any launch error is ignored.
            lnkWebsite.LinkClicked += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://www.sample-author.example/") { UseShellExecute = true }); }
                catch { }
            };

            // The button is centred: it starts at x 130 and is 90 wide, so its midpoint is 130 +
            // 45 = 175, half of 350.
            Button btnOk = new Button
            {
                Text = "确定",
                Location = DpiHelper.Pt(130, 155),
                Size = DpiHelper.Sz(90, 30),
                BackColor = ThemeManager.BlueButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F),
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.OK
            };
            // With DialogResult set, ShowDialog already closes on click. Calling Close also ends
            // the form when it is shown without ShowDialog.
            btnOk.Click += (s, e) => this.Close();

            this.Controls.AddRange(new Control[] { lblTitle, lblVersion, separator, lblAuthor, lnkWebsite, btnOk });
            // Pressing Enter triggers the OK button.
            this.AcceptButton = btnOk;
        }
    }
}
