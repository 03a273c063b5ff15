/*
 * Runs a WinForms tool that sends UDP datagrams from a list of editable command rows and logs the
 * datagrams it sends and receives. One UdpClient bound to the local listen port serves both a
 * background receive loop and the sends, so replies to that port show up in the log; log writes
 * from the loop are marshalled to the UI thread. The constructor's order matters: controls are
 * built, presets are read, config.json restores target, theme, layout and rows, and only then is
 * the socket opened. Settings and presets are stored as hand-built JSON text and read back with
 * regexes and small character scanners rather than a JSON library. Closing the form saves the
 * config, stops the loop and disposes the socket and rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace UdpSendTool
{
    /// <summary>
    /// Main window of the tool. It owns the rows, the shared socket and the preset list; CommandRow
    /// and PresetNameDialog receive this form as a constructor argument, and its public and
    /// internal members are what such code can call back into.
    /// </summary>
    public class UdpSendForm : Form
    {
        /// <summary>
        /// Target address and port are read from these boxes at every send through GetTargetConfig,
        /// so edits take effect on the next datagram without any apply step.
        /// </summary>
        private TextBox txtTargetIP;
        private TextBox txtTargetPort;
        /// <summary>
        /// Read by StartReceiving, which runs only from the constructor, so the socket stays on the
        /// port this box held at startup; later edits or applied presets change only the text and
        /// what gets captured into presets.
        /// </summary>
        private TextBox txtListenPort;

        private CheckBox chkHexMode;
        private FlowLayoutPanel panelCommands;
        private RichTextBox txtLog;
        private Button btnAddRow;
        private Button btnToggleDesc;
        private Button btnToggleTiled;
        private Button btnToggleTheme;

        /// <summary>
        /// True for the wrapping tile layout, false for the one-column list; ApplyListLayout turns
        /// it into panel flow settings, and descriptions are hidden whenever it is true.
        /// </summary>
        private bool tiledMode = false;

        /// <summary>
        /// Set once the user toggles the theme and saved in config.json; on load, true restores the
        /// saved theme and false makes the theme follow the Windows app setting.
        /// </summary>
        private bool themeExplicit = false;

        /// <summary>
        /// Display order of the rows. Kept in the same order as panelCommands.Controls, because
        /// DragOverRow uses one index for both, and each row's number is its position plus one.
        /// </summary>
        private List<CommandRow> commandRows;
        /// <summary>
        /// Row being dragged and its current position in commandRows; draggedRow is null when no
        /// drag is in progress.
        /// </summary>
        private CommandRow draggedRow;
        private int draggedIndex;

        private string configFilePath;
        /// <summary>
        /// Loaded presets, one file each under presetsDir; the list is passed to PresetNameDialog
        /// and updated by SaveCurrentAsPreset.
        /// </summary>
        internal List<Preset> presets;

        /// <summary>
        /// Bound to the listen port and used for both receiving and sending; stays null when
        /// binding failed, and SendUdpData then refuses to send.
        /// </summary>
        private UdpClient sharedUdpClient;
        /// <summary>
        /// Keeps the receive loop running and stops StartReceiving from starting a second loop;
        /// OnFormClosing clears it before closing the socket.
        /// </summary>
        private bool receiving;
        /// <summary>
        /// Copy of the hex checkbox kept by its CheckedChanged handler and read by the receive task
        /// to choose hex or text display.
        /// </summary>
        private bool isHexMode = false;

        // 切换动画(界面截屏 + 渐隐淡出,见 PlayLayoutFade)
        private Timer layoutFadeTimer;
        /// <summary>
        /// The overlay exists only during a fade; layoutFading blocks a second ToggleTiled until
        /// EndLayoutFade resets it.
        /// </summary>
        private LayoutFadeOverlay layoutFadeOverlay;
        private bool layoutFading = false;
        /// <summary>
        /// Windows SystemParametersInfo action that ClientAnimationsEnabled uses to read whether
        /// client-area animations are on.
        /// </summary>
        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

        /// <summary>
        /// Folder beside the executable holding one JSON file per preset; it is created on the
        /// first preset save.
        /// </summary>
        private string presetsDir;

        /// <summary>布局切换时的瞬时覆盖层:显示切换前的截图,随后由窗体逐步淡出。</summary>
        private class LayoutFadeOverlay : Form
        {
            /// <summary>
            /// The overlay owns this bitmap and disposes it with itself, so the caller must not
            /// dispose it.
            /// </summary>
            private readonly Bitmap snapshot;
            /// <summary>
            /// Borderless, placed manually over the given bounds and kept off the taskbar, so it
            /// shows as a frozen image of the panel rather than as a separate window.
            /// </summary>
            public LayoutFadeOverlay(Rectangle bounds, Bitmap snapshotBmp)
            {
                snapshot = snapshotBmp;
                this.FormBorderStyle = FormBorderStyle.None;
                this.StartPosition = FormStartPosition.Manual;
                this.Bounds = bounds;
                this.ShowInTaskbar = false;
                this.DoubleBuffered = true;  // 防止画新背景时闪烁
                // Starts just below full opacity; the fade timer in PlayLayoutFade then lowers
                // Opacity step by step to 0.
                this.Opacity = 0.99;
                this.BackColor = ThemeManager.BackgroundColor;
            }
            /// <summary>
            /// Showing the overlay does not activate it, so keyboard focus stays in the main window
            /// during the fade.
            /// </summary>
            protected override bool ShowWithoutActivation => true;
            protected override void OnPaint(PaintEventArgs e)
            {
                // Draws the snapshot stretched to the overlay's size; the two match because both
                // are taken from panelCommands.
                e.Graphics.DrawImage(snapshot, 0, 0, this.Width, this.Height);
                base.OnPaint(e);
            }
            protected override void Dispose(bool disposing)
            {
                // Releases the snapshot only on explicit disposal, which EndLayoutFade performs
                // after closing the overlay.
                if (disposing) snapshot?.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: controls must exist before the loaders fill them, LoadConfig
        /// needs the row panel and the theme button, and StartReceiving reads the listen port box
        /// only after loading. Neither loader writes the listen port box, so the socket binds to
        /// its initial 9000.
        /// </summary>
        public UdpSendForm()
        {
            commandRows = new List<CommandRow>();
            presets = new List<Preset>();
            configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            presetsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets");
            InitializeComponents();
            ApplyModernDesign();
            LoadPresets();
            LoadConfig();
            StartReceiving();
            // Puts the caret in the first command box so typing can start at once; with no rows,
            // focus is left as it is.
            if (commandRows.Count > 0) this.ActiveControl = commandRows[0].InputBox;
        }

        /// <summary>
        /// Builds every control at fixed positions in a window that cannot be resized; positions
        /// and sizes go through DpiHelper so they follow the scale set up in its first call. Colors
        /// set here are only the starting ones, since LoadConfig calls ApplyTheme, which recolors
        /// labels, boxes, panels and the log.
        /// </summary>
        private void InitializeComponents()
        {
            DpiHelper.Initialize(this);   // 必须最先:让所有 DpiHelper.S/Sz/Pd 的缩放因子正确
            this.Text = "UDP 发送工具";
            this.Size = DpiHelper.Sz(1350, 720);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(250, 250, 250);
            this.Font = new Font("Microsoft YaHei", 9F);
            this.AutoScaleMode = AutoScaleMode.None;  // 自己控制 DPI,禁用运行时自动缩放

            // 图标
            try
            {
                // The icon is an embedded resource; when the stream is missing the form keeps its
                // default icon.
                using (Stream resStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("UdpSendTool.app.ico"))
                {
                    if (resStream != null)
                    {
                        this.Icon = new Icon(resStream);
                    }
                }
            }
            catch { }

            Label lblTargetIP = new Label
            {
                Text = "目标 IP:",
                Location = DpiHelper.Pt(15, 15),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent
            };

            txtTargetIP = new TextBox
            {
                Text = "127.0.0.1",
                Location = DpiHelper.Pt(70, 13),
                Size = DpiHelper.Sz(130, 22),
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            Label lblTargetPort = new Label
            {
                Text = "端口:",
                Location = DpiHelper.Pt(215, 15),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent
            };

            txtTargetPort = new TextBox
            {
                Text = "8080",
                Location = DpiHelper.Pt(255, 13),
                Size = DpiHelper.Sz(70, 22),
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            Label lblListenPort = new Label
            {
                Text = "本地监听端口:",
                Location = DpiHelper.Pt(340, 15),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent
            };

            txtListenPort = new TextBox
            {
                Text = "9000",
                Location = DpiHelper.Pt(430, 13),
                Size = DpiHelper.Sz(70, 22),
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            chkHexMode = new CheckBox
            {
                Text = "十六进制模式",
                Location = DpiHelper.Pt(515, 14),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                Checked = false
            };
            // Mirrors the checkbox into isHexMode for the receive task; SendUdpData reads the
            // checkbox itself.
            chkHexMode.CheckedChanged += (s, e) => {
                isHexMode = chkHexMode.Checked;
            };

            Button btnSaveConfig = new Button
            {
                Text = "保存配置",
                Location = DpiHelper.Pt(625, 11),
                Size = DpiHelper.Sz(80, 22),
                BackColor = ThemeManager.GreenButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 8.5F),
                FlatAppearance = { BorderSize = 0 }
            };
            // Writes config.json right away; the same save also runs when the form closes.
            btnSaveConfig.Click += (s, e) => { SaveConfig(); MessageBox.Show("配置已保存！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); };

            Button btnPresets = new Button
            {
                Text = "预设",
                Location = DpiHelper.Pt(715, 11),
                Size = DpiHelper.Sz(80, 22),
                BackColor = Color.FromArgb(102, 16, 242),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 8.5F),
                FlatAppearance = { BorderSize = 0 }
            };
            // Opens the preset dialog through SaveCurrentAsPreset; when the dialog reports a load,
            // nothing is saved there.
            btnPresets.Click += (s, e) => { SaveCurrentAsPreset(); };

            btnToggleTheme = new Button
            {
                Text = "🌙 暗黑",
                Location = DpiHelper.Pt(805, 11),
                Size = DpiHelper.Sz(70, 22),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 8.5F),
                FlatAppearance = { BorderSize = 0 }
            };
            // Flips between light and dark and marks the choice as explicit.
            btnToggleTheme.Click += (s, e) => { ToggleTheme(); };

            Button btnAbout = new Button
            {
                Text = "关于",
                Location = DpiHelper.Pt(885, 11),
                Size = DpiHelper.Sz(55, 22),
                BackColor = ThemeManager.BlueButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 8.5F),
                FlatAppearance = { BorderSize = 0 }
            };
            btnAbout.Click += (s, e) =>
            {
                using (var dlg = new AboutDialog())
                {
                    dlg.ShowDialog(this);
                }
            };

            // Its height of 1 is how ApplyThemeToControl recognises it as the separator and gives
            // it SeparatorColor.
            Panel separator = new Panel
            {
                Location = DpiHelper.Pt(15, 50),
                Size = new Size(DpiHelper.S(1310), 1),
                BackColor = Color.FromArgb(220, 220, 220)
            };

            Label lblCommands = new Label
            {
                Text = "指令列表",
                Location = DpiHelper.Pt(15, 60),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50),
                BackColor = Color.Transparent
            };

            // Holds each row's Container; ApplyListLayout later switches it between a top-down
            // list and a left-to-right wrapping grid, and AutoScroll handles rows that do not fit.
            panelCommands = new FlowLayoutPanel
            {
                Location = DpiHelper.Pt(15, 90),
                Size = DpiHelper.Sz(720, 520),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White,
                Padding = DpiHelper.Pd(5),
                AutoScroll = true,
                BorderStyle = BorderStyle.FixedSingle
            };
            DarkScrollBarHelper.Apply(panelCommands);

            btnAddRow = new Button
            {
                Text = "+ 添加新行",
                Location = DpiHelper.Pt(15, 620),
                Size = DpiHelper.Sz(100, 28),
                BackColor = ThemeManager.BlueButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            btnAddRow.Click += (s, e) => AddCommandRow();

            btnToggleDesc = new Button
            {
                Text = "隐藏说明",
                Location = DpiHelper.Pt(119, 620),
                Size = DpiHelper.Sz(100, 28),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            btnToggleDesc.Click += (s, e) => ToggleDescVisible();

            btnToggleTiled = new Button
            {
                Text = "平铺模式",
                Location = DpiHelper.Pt(223, 620),
                Size = DpiHelper.Sz(100, 28),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            btnToggleTiled.Click += (s, e) => ToggleTiled();

            Label lblLog = new Label
            {
                Text = "日志输出",
                Location = DpiHelper.Pt(750, 60),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50),
                BackColor = Color.Transparent
            };

            // 日志面板
            var logContainer = new Panel
            {
                Location = DpiHelper.Pt(750, 90),
                Size = DpiHelper.Sz(575, 520),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(0)
            };

            // Two pixels smaller than its FixedSingle container, whose border takes a pixel on
            // each side, so the log fills the inside exactly.
            txtLog = new RichTextBox
            {
                Location = new Point(0, 0),
                Size = new Size(DpiHelper.S(575) - 2, DpiHelper.S(520) - 2),
                ReadOnly = true,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 30, 30),
                Font = new Font("Consolas", 8.5F),
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = false,
                BorderStyle = BorderStyle.None
            };

            logContainer.Controls.Add(txtLog);

            DarkScrollBarHelper.Apply(txtLog);

            Button btnClearLog = new Button
            {
                Text = "清空日志",
                Location = DpiHelper.Pt(750, 620),
                Size = DpiHelper.Sz(100, 28),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            // Clears the log only after the user confirms with Yes.
            btnClearLog.Click += (s, e) => {
                if (MessageBox.Show("确定要清空所有日志吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    txtLog.Clear();
                }
            };

            // logContainer is added here and carries txtLog, so ApplyThemeToControl reaches the
            // log through its recursion into children.
            this.Controls.AddRange(new Control[] { lblTargetIP, txtTargetIP, lblTargetPort, txtTargetPort, lblListenPort, txtListenPort, chkHexMode, btnSaveConfig, btnPresets, btnToggleTheme, btnAbout, separator, lblCommands, panelCommands, btnAddRow, btnToggleDesc, btnToggleTiled, lblLog, logContainer, btnClearLog });
        }

        private void ApplyModernDesign()
        {
        }

        /// <summary>
        /// The flag set here is saved by SaveConfig and makes the saved theme win over the system
        /// setting on the next start.
        /// </summary>
        private void ToggleTheme()
        {
            ThemeManager.CurrentTheme = ThemeManager.CurrentTheme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
            themeExplicit = true;
            ApplyTheme();
        }

        /// <summary>
        /// Reads the per-user Windows value AppsUseLightTheme, where a DWORD of 0 means apps use
        /// dark mode. A missing key, a non-integer value or a registry error all give false, which
        /// selects the light theme.
        /// </summary>
        private static bool IsSystemDarkTheme()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                {
                    object value = key?.GetValue("AppsUseLightTheme");
                    if (value is int dword)
                        return dword == 0;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Recolors in three passes: the form and scroll bars, then every nested control by type
        /// through ApplyThemeToControl, then each row's own ApplyTheme, which runs last so colors a
        /// row sets for itself are the ones left. ApplyThemeToControl has no Button branch, so
        /// buttons outside the rows keep their fixed colors.
        /// </summary>
        private void ApplyTheme()
        {
            this.BackColor = ThemeManager.BackgroundColor;
            DarkScrollBarHelper.ApplyNow(panelCommands);
            DarkScrollBarHelper.ApplyNow(txtLog);
            if (btnToggleTheme != null)
                btnToggleTheme.Text = ThemeManager.CurrentTheme == AppTheme.Light ? "🌙 暗黑" : "☀ 明亮";
            ApplyThemeToControl(this);
            foreach (var row in commandRows)
                row.ApplyTheme();
        }

        /// <summary>
        /// Walks the control tree depth first and picks colors by control type. The first matching
        /// branch wins, so the order of the checks decides which color a control gets.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            foreach (Control c in control.Controls)
            {
                // The two section titles are told apart from ordinary labels only by their text,
                // so renaming them would turn them into secondary-colored labels.
                if (c is Label label && !label.Text.Contains("指令列表") && !label.Text.Contains("日志输出"))
                    label.ForeColor = ThemeManager.SecondaryTextColor;
                else if (c is Label titleLabel && (titleLabel.Text.Contains("指令列表") || titleLabel.Text.Contains("日志输出")))
                    titleLabel.ForeColor = ThemeManager.TitleColor;
                else if (c is TextBox textBox)
                {
                    textBox.BackColor = ThemeManager.InputBackgroundColor;
                    textBox.ForeColor = ThemeManager.TextColor;
                }
                else if (c is CheckBox checkBox)
                    checkBox.ForeColor = ThemeManager.SecondaryTextColor;
                else if (c is Panel panel)
                {
                    // A Panel with height 1 is the separator; other panels change only when they
                    // have a FixedSingle border, which covers logContainer and panelCommands, a
                    // FlowLayoutPanel being a Panel. Panels without a border keep their color.
                    if (panel.Height == 1)
                        panel.BackColor = ThemeManager.SeparatorColor;
                    else if (panel.BorderStyle == BorderStyle.FixedSingle)
                        panel.BackColor = ThemeManager.ControlBackgroundColor;
                }
                else if (c is FlowLayoutPanel flowPanel)
                    flowPanel.BackColor = ThemeManager.ControlBackgroundColor;
                else if (c is RichTextBox rtb)
                {
                    rtb.BackColor = ThemeManager.ControlBackgroundColor;
                    rtb.ForeColor = ThemeManager.TextColor;
                }

                // Recurses into any control with children, so the RichTextBox inside logContainer
                // and the controls inside panelCommands are recolored too.
                if (c.Controls.Count > 0)
                    ApplyThemeToControl(c);
            }
        }

        /// <summary>
        /// Appends an empty row numbered one past the current count and gives it the current layout
        /// and description state before it is shown.
        /// </summary>
        private void AddCommandRow()
        {
            var row = new CommandRow(this, panelCommands, commandRows.Count + 1);
            row.SetTiled(tiledMode);
            // Descriptions show only in list mode with showDescs on; tiled mode hides them
            // whatever showDescs says.
            row.SetDescVisible(showDescs && !tiledMode);
            commandRows.Add(row);
            panelCommands.Controls.Add(row.Container);
        }

        /// <summary>
        /// The user's choice to show descriptions; the state rows actually get is this value and
        /// not tiledMode.
        /// </summary>
        private bool showDescs = true;

        /// <summary>
        /// Flips only the user choice and relabels the button; rows in tiled mode stay hidden
        /// because the value they get still includes !tiledMode.
        /// </summary>
        private void ToggleDescVisible()
        {
            showDescs = !showDescs;
            btnToggleDesc.Text = showDescs ? "隐藏说明" : "显示说明";
            foreach (var row in commandRows)
                row.SetDescVisible(showDescs && !tiledMode);
        }

        /// <summary>
        /// tiledMode is flipped before the path is chosen, so both the instant switch and the
        /// animated one read the new value.
        /// </summary>
        private void ToggleTiled()
        {
            if (layoutFading) return;   // 动画期间忽略二次点击
            tiledMode = !tiledMode;
            if (!ClientAnimationsEnabled()) { ApplyListLayout(); return; }  // 系统关闭了动画效果:直接切布局
            PlayLayoutFade();
        }

        /// <summary>
        /// Win32 call used here only to read the client-area animation flag into a bool.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        /// <summary>系统「动态效果」开关(设置 → 辅助功能 → 视觉效果 → 动画效果)。关闭时跳过窗口级过渡动画。</summary>
        private static bool ClientAnimationsEnabled()
        {
            // If the call throws, the default true is kept and the fade plays.
            bool enabled = true;
            try { SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0); } catch { }
            return enabled;
        }

        /// <summary>截取当前指令面板作为覆盖层,在覆盖层下切换布局,再由定时器把覆盖层淡出。</summary>
        private void PlayLayoutFade()
        {
            // The order is fixed: the snapshot must be taken while the old layout is still on
            // screen, the overlay must cover the panel before ApplyListLayout changes it, and only
            // then does the timer fade the overlay to reveal the new layout.
            try
            {
                var snapshot = CapturePanel();   // 切换前的画面
                layoutFadeOverlay = new LayoutFadeOverlay(
                    new Rectangle(this.PointToScreen(panelCommands.Location), panelCommands.Size), snapshot);
                layoutFadeOverlay.Show(this);
                // Disabled so the overlay takes no mouse or keyboard input while it covers the
                // panel.
                layoutFadeOverlay.Enabled = false;

                // 在覆盖层下应用新布局
                ApplyListLayout();

                // Both guards stay on until EndLayoutFade: the flag makes ToggleTiled return early
                // and the disabled button cannot be clicked.
                layoutFading = true;
                btnToggleTiled.Enabled = false;   // 防止动画期间再切一次

                // Ticks on the UI thread every 15 ms for 12 ticks, about 180 ms in total before
                // EndLayoutFade runs.
                layoutFadeTimer = new Timer { Interval = 15 };
                int step = 0;
                layoutFadeTimer.Tick += (s, e) =>
                {
                    // p rises from 1/12 to 1 and opacity 1 - p² falls slowly at first: tick 1
                    // gives about 0.993, tick 6 gives 0.75 and tick 12 gives 0, when the timer
                    // stops and cleanup runs.
                    float p = (++step) / 12f;
                    layoutFadeOverlay.Opacity = 1.0 - p * p;   // 先慢后快
                    if (step >= 12) { layoutFadeTimer.Stop(); EndLayoutFade(); }
                };
                layoutFadeTimer.Start();
            }
            catch (Exception ex)
            {
                // On any failure the layout is still switched without animation and EndLayoutFade
                // removes whatever was created; running ApplyListLayout a second time is harmless
                // because it only sets values from tiledMode.
                WriteSystemLog("布局渐变失败，已直接切换: " + ex.Message);
                ApplyListLayout();
                EndLayoutFade();
            }
        }

        /// <summary>撤掉覆盖层并解除布局切换冻结。</summary>
        private void EndLayoutFade()
        {
            // Disposes the timer first so no later tick touches the overlay, then closes and
            // disposes the overlay, which also frees its snapshot.
            if (layoutFadeTimer != null) { layoutFadeTimer.Dispose(); layoutFadeTimer = null; }
            if (layoutFadeOverlay != null)
            {
                layoutFadeOverlay.Close();
                layoutFadeOverlay.Dispose();
                layoutFadeOverlay = null;
            }
            layoutFading = false;
            btnToggleTiled.Enabled = true;
        }

        // 把当前面板在屏幕上的画面截成 Bitmap,作为覆盖层内容
        private Bitmap CapturePanel()
        {
            // Each side is at least 1 pixel because a Bitmap cannot be created with zero width or
            // height.
            var bmp = new Bitmap(Math.Max(1, panelCommands.Width), Math.Max(1, panelCommands.Height));
            // CopyFromScreen reads real screen pixels, so it captures whatever is visible over the
            // panel at that moment, including any window covering it.
            var abs = panelCommands.Parent.PointToScreen(panelCommands.Location);
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(abs.X, abs.Y, 0, 0, bmp.Size);
            return bmp;
        }

        // 按当前 tiledMode 应用横纵向布局 (FlowDirection / WrapContents / 各 CommandRow);
        // 同时让"隐藏说明"按钮只在非平铺下可用 (平铺下说明列本就不显示)。
        private void ApplyListLayout()
        {
            // Tiled mode flows rows left to right and wraps them into a grid; list mode stacks
            // them top to bottom in one column without wrapping.
            panelCommands.FlowDirection = tiledMode ? FlowDirection.LeftToRight : FlowDirection.TopDown;
            panelCommands.WrapContents = tiledMode;
            btnToggleTiled.Text = tiledMode ? "列表模式" : "平铺模式";
            btnToggleDesc.Enabled = !tiledMode;    // 平铺下说明本就隐藏,按钮置灰
            foreach (var row in commandRows)
            {
                row.SetTiled(tiledMode);
                row.SetDescVisible(showDescs && !tiledMode);
            }
        }

        /// <summary>
        /// Removes the row from both the list and the panel, disposes it and renumbers the rest so
        /// the numbers stay consecutive from 1.
        /// </summary>
        public void RemoveCommandRow(CommandRow row)
        {
            commandRows.Remove(row);
            panelCommands.Controls.Remove(row.Container);
            row.Dispose();
            ReorderRows();
        }

        /// <summary>
        /// Numbers each row from 1 by its position in commandRows.
        /// </summary>
        private void ReorderRows()
        {
            for (int i = 0; i < commandRows.Count; i++)
            {
                commandRows[i].UpdateIndex(i + 1);
            }
        }

        /// <summary>
        /// Records the row and its index for DragOverRow and highlights its container in a light
        /// blue, or a muted blue in the dark theme.
        /// </summary>
        public void StartDrag(CommandRow row)
        {
            draggedRow = row;
            draggedIndex = commandRows.IndexOf(row);
            row.Container.BackColor = ThemeManager.CurrentTheme == AppTheme.Light ? Color.FromArgb(230, 240, 255) : Color.FromArgb(60, 80, 100);
        }

        /// <summary>
        /// Restores the dragged row's background to the theme control color and ends the drag; with
        /// no drag active it does nothing.
        /// </summary>
        public void EndDrag(CommandRow row)
        {
            if (draggedRow != null)
            {
                draggedRow.Container.BackColor = ThemeManager.ControlBackgroundColor;
                draggedRow = null;
            }
        }

        /// <summary>
        /// Moves the dragged row to the target's index in both commandRows and
        /// panelCommands.Controls, then renumbers. Dragging A at index 0 over C at index 2 in
        /// [A,B,C,D] removes A to give [B,C,D] and inserts at 2 to give [B,C,A,D], so a downward
        /// move lands after the target and an upward move before it.
        /// </summary>
        public void DragOverRow(CommandRow targetRow)
        {
            if (draggedRow == null || draggedRow == targetRow) return;

            int targetIndex = commandRows.IndexOf(targetRow);
            if (targetIndex == draggedIndex) return;

            commandRows.RemoveAt(draggedIndex);
            commandRows.Insert(targetIndex, draggedRow);

            // The container gets the same child index as the list position, which keeps the panel
            // order in step with commandRows.
            panelCommands.Controls.SetChildIndex(draggedRow.Container, targetIndex);
            // Keeping the new index lets further DragOverRow calls in the same drag start from the
            // moved position.
            draggedIndex = targetIndex;

            ReorderRows();
        }

        /// <summary>
        /// Appends one colored, timestamped line to the log. isError takes precedence over isSend
        /// when choosing prefix and color, and isSend false without an error marks received data.
        /// </summary>
        public void WriteLog(string message, bool isError = false, bool isSend = true)
        {
            // Calls from the receive task are re-run on the UI thread through a blocking Invoke,
            // so the loop waits until the line is written.
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action(() => WriteLog(message, isError, isSend)));
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            string prefix;
            Color color;

            if (isError)
            {
                prefix = "[错误] ";
                color = ThemeManager.LogErrorColor;
            }
            else if (isSend)
            {
                prefix = "[发送] ";
                color = ThemeManager.LogSendColor;
            }
            else
            {
                prefix = "[接收] ";
                color = ThemeManager.LogReceiveColor;
            }

            string logMessage = $"{timestamp} {prefix}{message}\n";

            // An empty selection at the very end sets the color for the text appended next, so
            // only the new line gets this color.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = color;
            txtLog.AppendText(logMessage);
            // Scrolls so the newest line is visible.
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Same append as WriteLog with a fixed system prefix and the secondary text color, used
        /// for status messages such as preset loads and saves.
        /// </summary>
        public void WriteSystemLog(string message)
        {
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action(() => WriteSystemLog(message)));
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            string prefix = "[系统] ";
            // 明亮下用深一点的灰,暗黑下用浅一点的灰
            Color color = ThemeManager.SecondaryTextColor;

            string logMessage = $"{timestamp} {prefix}{message}\n";

            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            txtLog.SelectionColor = color;
            txtLog.AppendText(logMessage);
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Binds the shared socket to the listen port and starts one background loop that logs each
        /// received datagram. A bad port or a failed bind is logged and leaves receiving false and
        /// sharedUdpClient null.
        /// </summary>
        private void StartReceiving()
        {
            if (receiving) return;

            // The port must be an integer from 1 to 65535; text such as 0, 70000 or abc is
            // rejected before any socket is made.
            if (!int.TryParse(txtListenPort.Text.Trim(), out int listenPort) || listenPort < 1 || listenPort > 65535)
            {
                WriteLog("本地监听端口配置错误，无法启动接收线程", true, false);
                return;
            }

            // Binding fails, for example, when another socket already holds the port; the error is
            // logged and nothing is started.
            try
            {
                // 创建共享的 UdpClient，复用端口给发送使用
                sharedUdpClient = new UdpClient(listenPort);
            }
            catch (Exception ex)
            {
                WriteLog($"启动共享 UdpClient 失败，端口 {listenPort}: {ex.Message}", true, false);
                return;
            }

            // Set before the task starts so the loop condition is true on its first check.
            receiving = true;
            // The loop runs on a thread-pool task and ends when receiving is false or the socket
            // has been disposed.
            Task.Run(async () =>
            {
                while (receiving)
                {
                    try
                    {
                        UdpReceiveResult result;
                        try
                        {
                            result = await sharedUdpClient.ReceiveAsync();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Closing the socket in OnFormClosing disposes it, which ends the
                            // pending receive here and leaves the loop.
                            break;
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // On Windows a UDP socket can report ConnectionReset on receive after
                            // an earlier send reached a port with no listener; the loop ignores it
                            // and receives again.
                            continue;
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.NetworkReset ||
                                                        ex.SocketErrorCode == SocketError.NetworkUnreachable ||
                                                        ex.SocketErrorCode == SocketError.HostUnreachable)
                        {
                            // Network errors pause the loop for one second before retrying, so it
                            // does not spin.
                            await Task.Delay(1000);
                            continue;
                        }

                        byte[] receiveBytes = result.Buffer;
                        // The hex text is built for every datagram because several branches below
                        // fall back to it; bytes 48 69 give 48 69 with a space between.
                        string receivedHex = BitConverter.ToString(receiveBytes).Replace("-", " ");

                        string receivedContent;
                        // Hex mode always shows bytes; otherwise the bytes are shown as text only
                        // when they decode to printable characters.
                        if (isHexMode)
                        {
                            receivedContent = $"HEX: [{receivedHex}]";
                        }
                        else
                        {
                            try
                            {
                                string utf8Text = Encoding.UTF8.GetString(receiveBytes);
                                // 处理 \uXXXX Unicode 转义
                                utf8Text = DecodeUnicodeEscapes(utf8Text);
                                // Printable means ASCII 0x20 to 0x7E, tab, CR, LF or any character
                                // above 127. Bytes 48 69 pass and show as STR: [Hi]; bytes 01 02
                                // decode to control characters and fall back to HEX: [01 02].
                                bool isPrintableText = utf8Text.All(c => (c >= 0x20 && c <= 0x7E) || c == '\t' || c == '\n' || c == '\r' || c > 127);
                                if (isPrintableText)
                                {
                                    receivedContent = $"STR: [{utf8Text}]";
                                }
                                else
                                {
                                    receivedContent = $"HEX: [{receivedHex}]";
                                }
                            }
                            catch
                            {
                                receivedContent = $"HEX: [{receivedHex}]";
                            }
                        }

                        // Logged as received: not an error and not a send.
                        WriteLog(receivedContent, isError: false, isSend: false);
                    }
                    catch (Exception ex)
                    {
                        // An unexpected error after shutdown ends the loop; while still running,
                        // it is logged and the loop retries after one second.
                        if (!receiving) break;
                        WriteLog($"接收线程未知异常: {ex.Message}，1秒后重试...", isError: true, isSend: false);
                        await Task.Delay(1000);
                    }
                }
            });
        }

        /// <summary>
        /// Validates the target boxes in order: empty IP, unparsable IP, then port range. Only a
        /// literal IPv4 or IPv6 address is accepted, with no host name lookup, and on failure
        /// endPoint stays null while errorMsg says why.
        /// </summary>
        public bool GetTargetConfig(out IPEndPoint endPoint, out string errorMsg)
        {
            endPoint = null;
            errorMsg = null;

            string ip = txtTargetIP.Text.Trim();
            string portStr = txtTargetPort.Text.Trim();

            if (string.IsNullOrEmpty(ip))
            {
                errorMsg = "目标 IP 不能为空";
                return false;
            }

            if (!IPAddress.TryParse(ip, out IPAddress ipAddress))
            {
                errorMsg = "无效的 IP 地址格式";
                return false;
            }

            if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
            {
                errorMsg = "端口号必须是 1-65535 之间的整数";
                return false;
            }

            endPoint = new IPEndPoint(ipAddress, port);
            return true;
        }

        /// <summary>
        /// async void, so callers cannot await it or catch its exceptions; each failure handled
        /// here is written to the log instead. Checks run in order: target config, empty or
        /// whitespace data, then the shared socket.
        /// </summary>
        public async void SendUdpData(string data, int rowIndex)
        {
            if (!GetTargetConfig(out IPEndPoint endPoint, out string errorMsg))
            {
                WriteLog($"行 {rowIndex}: 配置错误 - {errorMsg}", isError: true, isSend: true);
                return;
            }

            if (string.IsNullOrWhiteSpace(data))
            {
                WriteLog($"行 {rowIndex}: 发送内容为空", isError: true, isSend: true);
                return;
            }

            // 检查共享 UdpClient
            if (sharedUdpClient == null)
            {
                WriteLog("共享 UdpClient 未初始化，无法发送数据", isError: true, isSend: true);
                return;
            }

            // Bytes are chosen two ways. With hex mode on, input must parse as hex or nothing is
            // sent. With it off, input that happens to parse as hex is still sent as bytes, so AB
            // CD sends two bytes and 12 sends the single byte 0x12, while hello fails the hex
            // check and is sent as UTF-8.
            try
            {
                bool isHexInput = false;
                byte[] sendData;

                if (chkHexMode.Checked)
                {
                    if (TryParseHex(data, out byte[] hexData))
                    {
                        sendData = hexData;
                        isHexInput = true;
                    }
                    else
                    {
                        WriteLog("十六进制模式下，输入格式无效", isError: true, isSend: true);
                        return;
                    }
                }
                else
                {
                    if (TryParseHex(data, out byte[] autoDetectedHexData))
                    {
                        sendData = autoDetectedHexData;
                        isHexInput = true;
                    }
                    else
                    {
                        sendData = Encoding.UTF8.GetBytes(data);
                        isHexInput = false;
                    }
                }

                // 复用共享 UdpClient 发送
                await sharedUdpClient.SendAsync(sendData, sendData.Length, endPoint);

                // 在日志中区分 HEX 和 STR 发送
                string logContent;
                // Hex sends are logged as the bytes actually sent, text sends as the original
                // string. The socket is the bound listen socket, so the datagram leaves from the
                // listen port and replies addressed back to it appear through the receive loop.
                if (isHexInput)
                {
                    var hexStr = BitConverter.ToString(sendData).Replace("-", " ");
                    logContent = $"HEX: [{hexStr}]";
                }
                else
                {
                    logContent = $"STR: [{data}]";
                }

                WriteLog(logContent, isError: false, isSend: true);
            }
            catch (Exception ex)
            {
                WriteLog($"发送失败 - {ex.Message}", isError: true, isSend: true);
            }
        }

        /// <summary>
        /// Accepts hex with optional spaces, dashes and 0x prefixes, all removed before parsing, so
        /// 0x01 0x02 and 01-02 both give the bytes 01 02. An odd digit count, any other character,
        /// or nothing left after cleaning returns false with result null.
        /// </summary>
        private bool TryParseHex(string input, out byte[] result)
        {
            result = null;
            try
            {
                // Each 0x is removed wherever it appears, not only before a byte, so 10x2 becomes
                // 12.
                string cleaned = input.Replace(" ", "").Replace("-", "").Replace("0x", "");
                if (cleaned.Length % 2 != 0) return false;
                if (!Regex.IsMatch(cleaned, "^[0-9A-Fa-f]+$")) return false;

                // Two hex digits per byte, read left to right.
                result = new byte[cleaned.Length / 2];
                for (int i = 0; i < result.Length; i++)
                    result[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes config.json by hand; strings go through EscapeJson and booleans are lowercased
        /// because bool.ToString gives True and False. An unparsable target port is stored as 8080,
        /// and the listen port is not part of this file. Errors are shown in a message box rather
        /// than thrown.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                var config = new AppConfig
                {
                    TargetIP = txtTargetIP.Text.Trim(),
                    TargetPort = int.TryParse(txtTargetPort.Text.Trim(), out int p) ? p : 8080,
                    HexMode = chkHexMode.Checked,
                    Theme = ThemeManager.CurrentTheme == AppTheme.Light ? "Light" : "Dark",
                    ShowDescs = showDescs,
                    Tiled = tiledMode,
                    ThemeExplicit = themeExplicit,
                    Commands = new List<string>(),
                    Descs = new List<string>()
                };

                // Commands and descriptions are written as two parallel arrays of equal length,
                // one entry per row in display order, which LoadConfig pairs again by index.
                foreach (var row in commandRows)
                {
                    config.Commands.Add(row.InputBox.Text);
                    config.Descs.Add(row.DescBox.Text);
                }

                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"targetIP\": \"" + EscapeJson(config.TargetIP) + "\",");
                sb.AppendLine("  \"targetPort\": " + config.TargetPort + ",");
                sb.AppendLine("  \"hexMode\": " + config.HexMode.ToString().ToLower() + ",");
                sb.AppendLine("  \"theme\": \"" + config.Theme + "\",");
                sb.AppendLine("  \"themeExplicit\": " + config.ThemeExplicit.ToString().ToLower() + ",");
                sb.AppendLine("  \"showDescs\": " + config.ShowDescs.ToString().ToLower() + ",");
                sb.AppendLine("  \"tiled\": " + config.Tiled.ToString().ToLower() + ",");
                sb.AppendLine("  \"commands\": [");

                for (int i = 0; i < config.Commands.Count; i++)
                {
                    var cmd = EscapeJson(config.Commands[i]);
                    // Every element but the last gets a comma so the array stays valid JSON; an
                    // empty list writes just the brackets.
                    var comma = i < config.Commands.Count - 1 ? "," : "";
                    sb.AppendLine("    \"" + cmd + "\"" + comma);
                }

                sb.AppendLine("  ],");
                sb.AppendLine("  \"descs\": [");

                for (int i = 0; i < config.Descs.Count; i++)
                {
                    var desc = EscapeJson(config.Descs[i]);
                    var comma = i < config.Descs.Count - 1 ? "," : "";
                    sb.AppendLine("    \"" + desc + "\"" + comma);
                }

                sb.AppendLine("  ]");
                sb.AppendLine("}");

                File.WriteAllText(configFilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存配置失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Restores state from config.json, or builds ten empty rows when there is no saved command
        /// list to use. With a file, themeExplicit decides between the saved theme and the system
        /// setting; without one, the system setting is used. Any exception shows a message and adds
        /// ten rows if none exist yet.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                bool loadedFromConfig = false;

                if (File.Exists(configFilePath))
                {
                    string json = File.ReadAllText(configFilePath, Encoding.UTF8);
                    var config = ParseConfig(json);

                    if (config != null)
                    {
                        txtTargetIP.Text = config.TargetIP;
                        txtTargetPort.Text = config.TargetPort.ToString();
                        chkHexMode.Checked = config.HexMode;
                        themeExplicit = config.ThemeExplicit;
                        // With themeExplicit false the saved theme text is ignored and the Windows
                        // setting decides; a saved value other than Dark counts as light.
                        ThemeManager.CurrentTheme = themeExplicit
                            ? (config.Theme == "Dark" ? AppTheme.Dark : AppTheme.Light)
                            : (IsSystemDarkTheme() ? AppTheme.Dark : AppTheme.Light);
                        ApplyTheme();

                        showDescs = config.ShowDescs;
                        tiledMode = config.Tiled;
                        btnToggleDesc.Text = showDescs ? "隐藏说明" : "显示说明";

                        // Removes any existing rows from the panel and disposes them before the
                        // saved ones are built; ToArray keeps the loop independent of the list
                        // cleared afterwards.
                        foreach (var row in commandRows.ToArray())
                        {
                            panelCommands.Controls.Remove(row.Container);
                            row.Dispose();
                        }
                        commandRows.Clear();

                        // An empty saved command list leaves loadedFromConfig false, so the ten
                        // default rows are added below.
                        if (config.Commands.Count > 0)
                        {
                            for (int i = 0; i < config.Commands.Count; i++)
                            {
                                var row = new CommandRow(this, panelCommands, commandRows.Count + 1);
                                // Rows built here only get description visibility; their tiled
                                // state and final description state come from the ApplyListLayout
                                // call at the end of the try block, which every path that reaches
                                // it runs.
                                row.SetDescVisible(showDescs);
                                row.InputBox.Text = config.Commands[i];
                                // Descriptions pair with commands by index; a shorter or missing
                                // descs list leaves the extra rows' descriptions as the row starts
                                // them, and a null entry becomes empty text.
                                if (config.Descs != null && i < config.Descs.Count)
                                    row.DescBox.Text = config.Descs[i] ?? "";
                                commandRows.Add(row);
                                panelCommands.Controls.Add(row.Container);
                            }
                            loadedFromConfig = true;
                        }
                    }
                }

                // Ten empty rows are the starting set when nothing was loaded.
                if (!loadedFromConfig)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        AddCommandRow();
                    }
                }

                // Without a config file nothing above set the theme, so the system setting is
                // applied here; a file that loaded but had no commands already set its theme
                // above.
                if (!loadedFromConfig && !File.Exists(configFilePath))
                {
                    ThemeManager.CurrentTheme = IsSystemDarkTheme() ? AppTheme.Dark : AppTheme.Light;
                    ApplyTheme();
                }

                // 启动时按当前布局方向直接铺一次
                ApplyListLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载配置失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // After a failed load the rows may be partly built; defaults are added only when
                // none exist.
                if (commandRows.Count == 0)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        AddCommandRow();
                    }
                }
            }
        }

        /// <summary>
        /// Pulls each known key out of the text with its own regex instead of parsing the JSON, so
        /// key order, spacing and extra keys do not matter, and a missing key leaves the AppConfig
        /// default. The string patterns take the characters between the quotes as they stand.
        /// </summary>
        private AppConfig ParseConfig(string json)
        {
            var config = new AppConfig();

            try
            {
                var targetIPMatch = Regex.Match(json, "\"targetIP\"\\s*:\\s*\"([^\"]*)\"");
                if (targetIPMatch.Success)
                    config.TargetIP = targetIPMatch.Groups[1].Value;

                // A digit run too large for int makes int.Parse throw; the catch then returns a
                // fresh AppConfig, dropping every value read so far.
                var targetPortMatch = Regex.Match(json, "\"targetPort\"\\s*:\\s*(\\d+)");
                if (targetPortMatch.Success)
                    config.TargetPort = int.Parse(targetPortMatch.Groups[1].Value);

                var hexModeMatch = Regex.Match(json, "\"hexMode\"\\s*:\\s*(true|false)");
                if (hexModeMatch.Success)
                    config.HexMode = hexModeMatch.Groups[1].Value == "true";

                // The closing quote after theme in the pattern keeps it from matching the
                // themeExplicit key.
                var themeMatch = Regex.Match(json, "\"theme\"\\s*:\\s*\"([^\"]*)\"");
                if (themeMatch.Success)
                    config.Theme = themeMatch.Groups[1].Value;

                var themeExplicitMatch = Regex.Match(json, "\"themeExplicit\"\\s*:\\s*(true|false)");
                if (themeExplicitMatch.Success)
                    config.ThemeExplicit = themeExplicitMatch.Groups[1].Value == "true";

                var showDescsMatch = Regex.Match(json, "\"showDescs\"\\s*:\\s*(true|false)");
                if (showDescsMatch.Success)
                    config.ShowDescs = showDescsMatch.Groups[1].Value == "true";

                var tiledMatch = Regex.Match(json, "\"tiled\"\\s*:\\s*(true|false)");
                if (tiledMatch.Success)
                    config.Tiled = tiledMatch.Groups[1].Value == "true";

                // Regex only finds the position after the opening bracket; ParseJsonStringArray
                // reads the quoted items from there up to the first closing bracket outside a
                // string.
                var commandsStartMatch = Regex.Match(json, "\"commands\"\\s*:\\s*\\[", RegexOptions.Singleline);
                if (commandsStartMatch.Success)
                {
                    int startIndex = commandsStartMatch.Index + commandsStartMatch.Length;
                    config.Commands = ParseJsonStringArray(json, startIndex);
                }

                var descsStartMatch = Regex.Match(json, "\"descs\"\\s*:\\s*\\[", RegexOptions.Singleline);
                if (descsStartMatch.Success)
                {
                    int startIndex = descsStartMatch.Index + descsStartMatch.Length;
                    config.Descs = ParseJsonStringArray(json, startIndex);
                }
            }
            catch
            {
                return new AppConfig();
            }

            return config;
        }

        /// <summary>
        /// Replaces each character Windows forbids in file names with an underscore, so a/b becomes
        /// a_b; different names can map to the same file this way, such as a/b and a:b.
        /// </summary>
        private string GetSafeFileName(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        private string GetPresetFilePath(string presetName)
        {
            return Path.Combine(presetsDir, GetSafeFileName(presetName) + ".json");
        }

        /// <summary>
        /// Writes one preset to its own file named after the preset, creating the presets folder on
        /// first use. Returns false after showing the error so callers can stop; a null Descs list
        /// is written as an empty array.
        /// </summary>
        internal bool SavePreset(Preset preset)
        {
            try
            {
                if (!Directory.Exists(presetsDir))
                    Directory.CreateDirectory(presetsDir);

                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"name\": \"" + EscapeJson(preset.Name) + "\",");
                sb.AppendLine("  \"targetIP\": \"" + EscapeJson(preset.TargetIP) + "\",");
                sb.AppendLine("  \"targetPort\": " + preset.TargetPort + ",");
                sb.AppendLine("  \"listenPort\": " + preset.ListenPort + ",");
                sb.AppendLine("  \"hexMode\": " + preset.HexMode.ToString().ToLower() + ",");
                sb.AppendLine("  \"commands\": [");

                for (int i = 0; i < preset.Commands.Count; i++)
                {
                    var comma = i < preset.Commands.Count - 1 ? "," : "";
                    sb.AppendLine("    \"" + EscapeJson(preset.Commands[i]) + "\"" + comma);
                }

                sb.AppendLine("  ],");
                sb.AppendLine("  \"descs\": [");

                var descs = preset.Descs ?? new List<string>();
                for (int i = 0; i < descs.Count; i++)
                {
                    var comma = i < descs.Count - 1 ? "," : "";
                    sb.AppendLine("    \"" + EscapeJson(descs[i]) + "\"" + comma);
                }

                sb.AppendLine("  ]");
                sb.AppendLine("}");

                // Saving under an existing name replaces that file in full.
                File.WriteAllText(GetPresetFilePath(preset.Name), sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception ex) { MessageBox.Show($"保存预设失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            return false;
        }

        /// <summary>
        /// A missing file and any delete error are both ignored.
        /// </summary>
        internal void DeletePresetFile(string presetName)
        {
            try { string p = GetPresetFilePath(presetName); if (File.Exists(p)) File.Delete(p); }
            catch { }
        }

        /// <summary>
        /// Rewrites every preset file; a failure is reported by SavePreset's message box and does
        /// not stop the loop.
        /// </summary>
        internal void SavePresets()
        {
            foreach (var p in presets) SavePreset(p);
        }

        /// <summary>
        /// Starts from an empty list. If a combined presets.json exists, its presets are written to
        /// one file each, it is returned from without reading the presets folder on this run;
        /// otherwise every .json file in the folder is parsed, and unreadable files are skipped one
        /// by one. An error outside the per-file loop leaves an empty list.
        /// </summary>
        private void LoadPresets()
        {
            presets = new List<Preset>();
            try
            {
                string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "presets.json");
                if (File.Exists(oldPath))
                {
                    string oldJson = File.ReadAllText(oldPath, Encoding.UTF8);
                    var oldPresets = ParsePresets(oldJson);
                    bool saved = true;
                    if (oldPresets != null && oldPresets.Count > 0)
                    {
                        foreach (var p in oldPresets)
                        {
                            saved &= SavePreset(p);
                            presets.Add(p);
                        }
                    }
                    // Deleted even if it held no readable presets, but kept when a preset could
                    // not be written to its own file.
                    if (saved)
                        File.Delete(oldPath);
                    return;
                }

                if (!Directory.Exists(presetsDir))
                    return;

                string[] files = Directory.GetFiles(presetsDir, "*.json");
                foreach (string file in files)
                {
                    try
                    {
                        string json = File.ReadAllText(file, Encoding.UTF8);
                        var preset = ParseSinglePreset(json);
                        if (preset != null)
                            presets.Add(preset);
                    }
                    catch { }
                }
            }
            catch
            {
                presets = new List<Preset>();
            }
        }

        /// <summary>
        /// Parses one preset file with the same per-key regexes as ParseConfig. A file without both
        /// a name and a targetIP key gives null and is skipped, and any parse error, such as a port
        /// too large for int, also gives null.
        /// </summary>
        private Preset ParseSinglePreset(string json)
        {
            try
            {
                if (!json.Contains("\"name\"") || !json.Contains("\"targetIP\""))
                    return null;

                var preset = new Preset();
                // The name pattern allows escaped characters, so a name holding an escaped quote
                // is read whole and then unescaped.
                var nameMatch = Regex.Match(json, "\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (nameMatch.Success) preset.Name = UnescapeJson(nameMatch.Groups[1].Value);
                var ipMatch = Regex.Match(json, "\"targetIP\"\\s*:\\s*\"([^\"]*)\"");
                if (ipMatch.Success) preset.TargetIP = UnescapeJson(ipMatch.Groups[1].Value);
                var portMatch = Regex.Match(json, "\"targetPort\"\\s*:\\s*(\\d+)");
                if (portMatch.Success) preset.TargetPort = int.Parse(portMatch.Groups[1].Value);
                var lpMatch = Regex.Match(json, "\"listenPort\"\\s*:\\s*(\\d+)");
                if (lpMatch.Success) preset.ListenPort = int.Parse(lpMatch.Groups[1].Value);
                var hexMatch = Regex.Match(json, "\"hexMode\"\\s*:\\s*(true|false)");
                if (hexMatch.Success) preset.HexMode = hexMatch.Groups[1].Value == "true";
                var cmdsMatch = Regex.Match(json, "\"commands\"\\s*:\\s*\\[", RegexOptions.Singleline);
                if (cmdsMatch.Success)
                {
                    int startIndex = cmdsMatch.Index + cmdsMatch.Length;
                    preset.Commands = ParseJsonStringArray(json, startIndex);
                }
                var descsMatch = Regex.Match(json, "\"descs\"\\s*:\\s*\\[", RegexOptions.Singleline);
                if (descsMatch.Success)
                {
                    int startIndex = descsMatch.Index + descsMatch.Length;
                    preset.Descs = ParseJsonStringArray(json, startIndex);
                }
                return preset;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the combined presets.json: starting after the presets array bracket, or from the
        /// beginning when that key is absent, it takes each balanced brace-delimited object in turn
        /// and keeps those containing both name and targetIP, matching keys inside that object
        /// only. An error returns the presets parsed so far.
        /// </summary>
        private List<Preset> ParsePresets(string json)
        {
            var result = new List<Preset>();
            try
            {
                var presetsStart = Regex.Match(json, "\"presets\"\\s*:\\s*\\[", RegexOptions.Singleline);
                int searchFrom = presetsStart.Success ? presetsStart.Index + presetsStart.Length : 0;

                while (true)
                {
                    int braceOpen = json.IndexOf('{', searchFrom);
                    if (braceOpen < 0) break;
                    // An unbalanced object ends the scan.
                    int braceClose = FindMatchingBrace(json, braceOpen);
                    if (braceClose < 0) break;

                    string obj = json.Substring(braceOpen, braceClose - braceOpen + 1);
                    if (obj.Contains("\"name\"") && obj.Contains("\"targetIP\""))
                    {
                        var preset = new Preset();
                        var nameMatch = Regex.Match(obj, "\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                        if (nameMatch.Success) preset.Name = UnescapeJson(nameMatch.Groups[1].Value);
                        var ipMatch = Regex.Match(obj, "\"targetIP\"\\s*:\\s*\"([^\"]*)\"");
                        if (ipMatch.Success) preset.TargetIP = UnescapeJson(ipMatch.Groups[1].Value);
                        var portMatch = Regex.Match(obj, "\"targetPort\"\\s*:\\s*(\\d+)");
                        if (portMatch.Success) preset.TargetPort = int.Parse(portMatch.Groups[1].Value);
                        var lpMatch = Regex.Match(obj, "\"listenPort\"\\s*:\\s*(\\d+)");
                        if (lpMatch.Success) preset.ListenPort = int.Parse(lpMatch.Groups[1].Value);
                        var hexMatch = Regex.Match(obj, "\"hexMode\"\\s*:\\s*(true|false)");
                        if (hexMatch.Success) preset.HexMode = hexMatch.Groups[1].Value == "true";
                        var cmdsMatch = Regex.Match(obj, "\"commands\"\\s*:\\s*\\[", RegexOptions.Singleline);
                        if (cmdsMatch.Success)
                        {
                            int startIndex = cmdsMatch.Index + cmdsMatch.Length;
                            preset.Commands = ParseJsonStringArray(obj, startIndex);
                        }
                        var descsMatch = Regex.Match(obj, "\"descs\"\\s*:\\s*\\[", RegexOptions.Singleline);
                        if (descsMatch.Success)
                        {
                            int startIndex = descsMatch.Index + descsMatch.Length;
                            preset.Descs = ParseJsonStringArray(obj, startIndex);
                        }
                        result.Add(preset);
                    }

                    // Continues after the closing brace, so objects nested inside one already
                    // taken are not visited again.
                    searchFrom = braceClose + 1;
                }
            }
            catch { return result; }
            return result;
        }

        /// <summary>
        /// Returns the index of the brace that closes the one at startIndex, counting depth and
        /// ignoring braces inside strings, or -1 when the text ends first. For {"a":{"b":1}}
        /// starting at 0, depth reaches 2 and the final brace brings it back to 0.
        /// </summary>
        private int FindMatchingBrace(string json, int startIndex)
        {
            int depth = 0;
            bool inString = false;
            for (int i = startIndex; i < json.Length; i++)
            {
                char ch = json[i];
                // Braces inside strings do not count: in {"a":"}"} the inner } is skipped. A
                // backslash in a string skips the character it escapes, so \" does not toggle the
                // string state and \\ before a quote does not hide it.
                if (inString && ch == '\\') { i++; continue; }
                if (ch == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (inString) continue;
                if (ch == '{') depth++;
                else if (ch == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Snapshots the boxes and rows into a new Preset; unparsable ports fall back to 8080 and
        /// 9000, and commands and descriptions are parallel lists in display order.
        /// </summary>
        public Preset CaptureCurrentPreset(string name)
        {
            return new Preset
            {
                Name = name,
                TargetIP = txtTargetIP.Text.Trim(),
                TargetPort = int.TryParse(txtTargetPort.Text.Trim(), out int p) ? p : 8080,
                ListenPort = int.TryParse(txtListenPort.Text.Trim(), out int lp) ? lp : 9000,
                HexMode = chkHexMode.Checked,
                Commands = commandRows.Select(r => r.InputBox.Text).ToList(),
                Descs = commandRows.Select(r => r.DescBox.Text).ToList()
            };
        }

        /// <summary>
        /// Replaces the whole setup with the preset: the boxes, the hex checkbox and all rows,
        /// which are rebuilt with the current tiled and description state. A null preset does
        /// nothing.
        /// </summary>
        public void ApplyPreset(Preset preset)
        {
            if (preset == null) return;

            txtTargetIP.Text = preset.TargetIP;
            txtTargetPort.Text = preset.TargetPort.ToString();
            txtListenPort.Text = preset.ListenPort.ToString();
            // Setting Checked to a different value raises CheckedChanged, which also updates
            // isHexMode for the receive task.
            chkHexMode.Checked = preset.HexMode;

            foreach (var row in commandRows.ToArray())
            {
                panelCommands.Controls.Remove(row.Container);
                row.Dispose();
            }
            commandRows.Clear();

            // A null or empty command list builds no rows here, and the line after the loop then
            // adds one empty row so the panel is not left empty.
            var cmds = preset.Commands != null && preset.Commands.Count > 0
                ? preset.Commands : new List<string>();
            for (int i = 0; i < cmds.Count; i++)
            {
                var row = new CommandRow(this, panelCommands, commandRows.Count + 1);
                row.SetTiled(tiledMode);
                row.SetDescVisible(showDescs && !tiledMode);
                row.InputBox.Text = cmds[i];
                // Descriptions pair by index as in LoadConfig; a null entry becomes empty text.
                if (preset.Descs != null && i < preset.Descs.Count)
                    row.DescBox.Text = preset.Descs[i] ?? "";
                commandRows.Add(row);
                panelCommands.Controls.Add(row.Container);
            }
            if (commandRows.Count == 0) AddCommandRow();

            WriteSystemLog($"已载入预设: {preset.Name}");
        }

        /// <summary>
        /// Opens the preset dialog with the current state already captured. Cancel or a load choice
        /// returns without saving; otherwise the name must not be blank, an existing preset of the
        /// same name needs confirmation to be overwritten, and the preset is then written to its
        /// file.
        /// </summary>
        public void SaveCurrentAsPreset()
        {
            // Captured before the dialog opens, so it reflects the form as it was when the button
            // was clicked.
            var preset = CaptureCurrentPreset("");

            using (var dlg = new PresetNameDialog(this, presets))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (dlg.IsLoad) return;
                preset.Name = dlg.PresetName;
            }

            if (string.IsNullOrWhiteSpace(preset.Name))
            {
                MessageBox.Show("预设名称不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Names compare exactly, case included, so Test and test are separate list entries.
            int existingIndex = presets.FindIndex(p => p.Name == preset.Name);
            if (existingIndex >= 0)
            {
                if (MessageBox.Show($"预设 \"{preset.Name}\" 已存在，是否覆盖？", "确认覆盖", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                presets[existingIndex] = preset;
            }
            else
            {
                presets.Add(preset);
            }

            // The list already holds the preset; if the write fails, SavePreset has shown the
            // error and only the log line and the confirmation are skipped.
            if (!SavePreset(preset)) return;
            WriteSystemLog($"已保存预设: {preset.Name}");
            MessageBox.Show($"预设 \"{preset.Name}\" 已保存！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>解析一个 JSON 字符串数组（从 startIndex 即 '[' 之后开始，读到配对的 ']' 为止）。</summary>
        private List<string> ParseJsonStringArray(string json, int startIndex)
        {
            // Reads quoted strings from startIndex until the first closing bracket outside a
            // string; commas, whitespace and any other characters between items are skipped. The
            // escapes \" \\ \n \r and \t are decoded, any other escaped character is kept bare so
            // \/ gives /, and text that ends before the bracket returns the items found.
            var array = new List<string>();
            int i = startIndex;
            while (i < json.Length)
            {
                while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
                if (i >= json.Length || json[i] == ']') break;
                if (json[i] == ',') { i++; continue; }
                if (json[i] == '"')
                {
                    i++;
                    var str = new StringBuilder();
                    while (i < json.Length)
                    {
                        char c = json[i];
                        // A backslash as the very last character is not treated as an escape and
                        // is kept as a literal character.
                        if (c == '\\' && i + 1 < json.Length)
                        {
                            i++;
                            switch (json[i])
                            {
                                case '"': str.Append('"'); break;
                                case '\\': str.Append('\\'); break;
                                case 'n': str.Append('\n'); break;
                                case 'r': str.Append('\r'); break;
                                case 't': str.Append('\t'); break;
                                default: str.Append(json[i]); break;
                            }
                        }
                        else if (c == '"') { i++; break; }
                        else str.Append(c);
                        i++;
                    }
                    // An unterminated string still adds what was read up to the end of the text.
                    array.Add(str.ToString());
                }
                else i++;
            }
            return array;
        }

        /// <summary>
        /// Escapes backslash, quote, LF, CR and tab; null or empty gives an empty string, so a null
        /// value is saved as "".
        /// </summary>
        private string EscapeJson(string str)
        {
            if (string.IsNullOrEmpty(str)) return "";
            // Backslashes are doubled first; if quotes were escaped first, the backslash added
            // before each quote would then be doubled as well.
            return str.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }

        private string UnescapeJson(string str)
        {
            if (string.IsNullOrEmpty(str)) return "";
            // Reverses the five escapes of EscapeJson for single values taken out by regex, in
            // one pass, so the n after an escaped backslash stays a letter.
            return Regex.Replace(str, "\\\\([\"\\\\nrt])", m => m.Groups[1].Value == "n" ? "\n"
                : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
        }

        private string DecodeUnicodeEscapes(string str)
        {
            if (string.IsNullOrEmpty(str) || !str.Contains("\\u")) return str;
            var sb = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                // i + 5 < Length makes sure all six characters of the escape exist before
                // Substring reads the four digits.
                if (i + 5 < str.Length && str[i] == '\\' && str[i + 1] == 'u' &&
                    int.TryParse(str.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out int code))
                {
                    sb.Append((char)code);
                    // Skips the rest of the escape; with the loop's own increment, i moves past
                    // all six characters.
                    i += 5;
                }
                else
                {
                    sb.Append(str[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Saves first, while every control still holds its value, then stops receiving: receiving
        /// goes false before Close, so the ObjectDisposedException or any other error that Close
        /// causes in the loop ends it instead of being retried.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            SaveConfig();
            receiving = false;

            // 关闭共享 UdpClient
            if (sharedUdpClient != null)
            {
                // Closing the socket ends the pending ReceiveAsync in the loop.
                sharedUdpClient.Close();
                sharedUdpClient = null;
            }

            // Each row is disposed before the base closing logic runs.
            foreach (var row in commandRows)
            {
                row.Dispose();
            }

            base.OnFormClosing(e);
        }
    }
}
