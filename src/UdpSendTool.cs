/*
 * Builds the Windows Forms pieces of a UDP sending tool: a command row with a text box, a
 * description box, send and delete buttons and drag reordering, plus two modal dialogs. A
 * CommandRow owns its controls inside one Container panel and reports every action to its
 * UdpSendForm (SendUdpData, RemoveCommandRow, StartDrag, DragOverRow, EndDrag). Double-clicking
 * either row text box opens ContentEditDialog, which can pretty-print or minify JSON and hands its
 * text back only on OK. PresetNameDialog lists presets by name; loading calls ApplyPreset on the
 * parent directly, while saving returns the typed name through PresetName. Row geometry is
 * recomputed by LayoutRow after handle creation and after every SetTiled or SetDescVisible call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Linq;

namespace UdpSendTool
{
    /// <summary>
    /// 指令行控件
    /// </summary>
    public class CommandRow : IDisposable
    {
        /// <summary>
        /// Win32 edit-control message that sets text margins; the two EC flags tell it to apply
        /// both the left and right values packed into lParam, as done once in
        /// DescBox.HandleCreated.
        /// </summary>
        private const int EM_SETMARGINS = 0xD3;
        private const int EC_LEFTMARGIN = 0x1;
        private const int EC_RIGHTMARGIN = 0x2;
        private const int DescTextMargin = 5;
        /// <summary>
        /// LayoutRow chooses among these three heights: tiled rows always use 38 whatever the
        /// description state, other rows use 62 with descriptions shown and 42 without.
        /// </summary>
        private const int RowHeightExpanded = 62;
        private const int RowHeightCollapsed = 42;
        private const int RowHeightTiled = 38;   // 平铺模式：仅含指令输入框
        private const int DescGap = 4;           // 指令框 → 说明框 间距

        /// <summary>
        /// Raw user32 call used only to send EM_SETMARGINS to the description box handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private UdpSendForm parentForm;
        private FlowLayoutPanel parentPanel;
        /// <summary>
        /// One number shared by the index label, the value passed to SendUdpData and the delete
        /// prompt; UpdateIndex changes all three uses at once.
        /// </summary>
        private int index;
        private Label descPlaceholder;
        private Label lblIndex;
        private Panel separator;
        /// <summary>
        /// Tiled rows are narrower and height-only for the input box; the flag also switches the
        /// tooltip length threshold.
        /// </summary>
        private bool tiled;
        /// <summary>
        /// Drag state: mouseDownPoint is where the left button went down, and isDragging makes sure
        /// a drag starts once per press and that MouseUp calls EndDrag only after a drag began.
        /// </summary>
        private Point mouseDownPoint;
        private bool isDragging = false;
        private bool descsVisible = true;  // 说明框显隐状态
        private ToolTip inputToolTip;
        
        /// <summary>
        /// Container holds every control of the row; Dispose disposes it, which also disposes those
        /// children.
        /// </summary>
        public Panel Container { get; private set; }
        public TextBox InputBox { get; private set; }
        public TextBox DescBox { get; private set; }
        public Button SendButton { get; private set; }
        public Button RemoveButton { get; private set; }
        
        public CommandRow(UdpSendForm parent, FlowLayoutPanel panel, int rowIndex)
        {
            parentForm = parent;
            parentPanel = panel;
            index = rowIndex;
            CreateControls();
        }
        
        private void CreateControls()
        {
            // AllowDrop makes the whole row a drop target for another dragged CommandRow.
            Container = new Panel
            {
                Width = DpiHelper.S(690),
                Height = DpiHelper.S(56),
                Margin = new Padding(DpiHelper.S(2), DpiHelper.S(1), DpiHelper.S(2), DpiHelper.S(1)),
                BackColor = ThemeManager.ControlBackgroundColor,
                BorderStyle = BorderStyle.None,
                AllowDrop = true
            };

            // The container handles both sides of a drag: the mouse events start one, the drag
            // events react when another row passes over or is dropped here.
            Container.MouseDown += Container_MouseDown;
            Container.MouseMove += Container_MouseMove;
            Container.MouseUp += Container_MouseUp;
            Container.DragEnter += Container_DragEnter;
            Container.DragOver += Container_DragOver;
            Container.DragDrop += Container_DragDrop;

            // Index is shown with at least two digits: 3 becomes "03", 12 stays "12", 100 becomes
            // "100".
            lblIndex = new Label
            {
                Text = string.Format("{0:D2}", index),
                Location = DpiHelper.Pt(5, 18),
                Size = DpiHelper.Sz(32, 26),
                Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold),
                ForeColor = ThemeManager.IndexTextColor,
                BackColor = ThemeManager.IndexBackgroundColor,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.SizeAll
            };
            // The index label and the placeholder share the container's mouse handlers so a drag
            // can start from them; MouseEventArgs coordinates are relative to whichever control
            // raised the event, and down and move come from the same control.
            lblIndex.MouseDown += Container_MouseDown;
            lblIndex.MouseMove += Container_MouseMove;
            lblIndex.MouseUp += Container_MouseUp;

            // Tag points back to this row so code holding only the control can find its
            // CommandRow.
            InputBox = new TextBox
            {
                Location = DpiHelper.Pt(42, 6),
                Size = DpiHelper.Sz(460, 26),
                Font = new Font("Consolas", 10.5f),
                Tag = this,
                BackColor = ThemeManager.InputBackgroundColor,
                ForeColor = ThemeManager.TextColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            InputBox.KeyDown += InputBox_KeyDown;
            // One tooltip per row, used only for the input box; setting its text to an empty
            // string removes the tip.
            inputToolTip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 500,
                ReshowDelay = 300,
                ShowAlways = true
            };
            const int longThreshold = 30;       // 列表模式：>30 字符才触发
            const int longThresholdTiled = 15;  // 平铺模式（340px 宽的行）：≈15 字符开始截断
            // The tip shows the full command only when it is longer than the width can show: more
            // than 30 characters in list mode, more than 15 in tiled mode. It is recomputed only
            // when the text changes.
            InputBox.TextChanged += (s, e) =>
            {
                int threshold = tiled ? longThresholdTiled : longThreshold;
                inputToolTip.SetToolTip(InputBox, InputBox.Text.Length > threshold ? InputBox.Text : "");
            };
            // Opens the larger editor; the box text is replaced only when the dialog returns OK,
            // so Cancel or closing the window keeps the old text.
            InputBox.DoubleClick += (s, e) =>
            {
                using (var dialog = new ContentEditDialog(InputBox.Text))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        InputBox.Text = dialog.Content;
                }
            };

            DescBox = new TextBox
            {
                Location = DpiHelper.Pt(42, 31),
                Size = DpiHelper.Sz(460, 22),
                Font = new Font("Microsoft YaHei", 8.0f),
                Tag = this,
                BackColor = ThemeManager.InputBackgroundColor,
                ForeColor = ThemeManager.DescTextColor,
                BorderStyle = BorderStyle.FixedSingle
            };

            // A label laid over the description box that acts as a hint while the box is empty and
            // unfocused; it is inset 6 pixels horizontally and 2 vertically inside the box.
            descPlaceholder = new Label
            {
                Text = "说明（可选）",
                Location = new Point(DescBox.Left + DpiHelper.S(6), DescBox.Top + DpiHelper.S(2)),
                Size = new Size(DescBox.Width - DpiHelper.S(12), DescBox.Height - DpiHelper.S(4)),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei", 8.0f),
                ForeColor = ThemeManager.PlaceholderColor,
                BackColor = ThemeManager.InputBackgroundColor,
                Tag = this
            };
            descPlaceholder.MouseDown += Container_MouseDown;
            descPlaceholder.MouseMove += Container_MouseMove;
            descPlaceholder.MouseUp += Container_MouseUp;
            // Clicking the hint forwards focus to the box underneath, and the GotFocus handler
            // then hides the hint.
            descPlaceholder.Click += (s, e) => DescBox.Focus();

            // Runs once the native edit control exists, because EM_SETMARGINS needs a real window
            // handle; the hint is placed again at the same time.
            DescBox.HandleCreated += (s, e) =>
            {
                int padding = DpiHelper.S(DescTextMargin);
                // lParam carries the right margin in the high word and the left margin in the low
                // word; with a padding of 5 this is (5 << 16) | 5 = 327685.
                SendMessage(DescBox.Handle, EM_SETMARGINS, (IntPtr)(EC_LEFTMARGIN | EC_RIGHTMARGIN), (IntPtr)((padding << 16) | (padding & 0xFFFF)));
                descPlaceholder.Location = new Point(DescBox.Left + DpiHelper.S(6), DescBox.Top + DpiHelper.S(2));
                descPlaceholder.Size = new Size(DescBox.Width - DpiHelper.S(12), DescBox.Height - DpiHelper.S(4));
            };

            // Text set from code, such as after the edit dialog, also updates the hint, but it
            // stays hidden while the box has focus.
            DescBox.TextChanged += (s, e) =>
            {
                descPlaceholder.Visible = DescBox.Text.Length == 0 && !DescBox.Focused;
            };

            // Focus paints both the box and the hint with the focus color so they match, and
            // always hides the hint.
            DescBox.GotFocus += (s, e) =>
            {
                var focusBg = ThemeManager.FocusInputColor;
                DescBox.BackColor = focusBg;
                descPlaceholder.BackColor = focusBg;
                descPlaceholder.Visible = false;
            };
            // On leaving, both colors return to normal and the hint reappears only if the box is
            // still empty.
            DescBox.LostFocus += (s, e) =>
            {
                var normalBg = ThemeManager.InputBackgroundColor;
                DescBox.BackColor = normalBg;
                descPlaceholder.BackColor = normalBg;
                descPlaceholder.Visible = DescBox.Text.Length == 0;
            };

            DescBox.DoubleClick += (s, e) =>
            {
                using (var dialog = new ContentEditDialog(DescBox.Text))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        DescBox.Text = dialog.Content;
                }
            };

            // Clicking this button and pressing Enter in the input box both go through SendData.
            SendButton = new Button
            {
                Text = "发送",
                Location = DpiHelper.Pt(510, 6),
                Size = DpiHelper.Sz(70, 26),
                BackColor = ThemeManager.GreenButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold),
                Tag = this
            };
            SendButton.FlatAppearance.BorderSize = 0;
            SendButton.Click += SendButton_Click;

            RemoveButton = new Button
            {
                Text = "删除",
                Location = DpiHelper.Pt(588, 6),
                Size = DpiHelper.Sz(70, 26),
                BackColor = ThemeManager.RedButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f, FontStyle.Bold),
                Tag = this
            };
            RemoveButton.FlatAppearance.BorderSize = 0;
            RemoveButton.Click += RemoveButton_Click;

            // A one-pixel-high line at the bottom of the row; ApplyTheme finds it by that height,
            // and LayoutRow moves it to the row's bottom edge.
            separator = new Panel
            {
                Location = new Point(0, DpiHelper.S(55)),
                Size = new Size(DpiHelper.S(690), 1),
                BackColor = ThemeManager.RowSeparatorColor
            };

            // The hint is added after DescBox and then raised so it draws on top of the box it
            // covers.
            Container.Controls.AddRange(new Control[] { lblIndex, InputBox, DescBox, descPlaceholder, SendButton, RemoveButton, separator });
            descPlaceholder.BringToFront();

            // BeginInvoke posts LayoutRow to the message queue so it runs after handle creation
            // has finished, rather than inside the event.
            Container.HandleCreated += (s, e) =>
            {
                Container.BeginInvoke(new Action(LayoutRow));
            };
        }

        /// <summary>
        /// Sets the row height from tiled and descsVisible, then centers the input box, or the
        /// input box plus gap plus description box, vertically. Buttons are centered on the input
        /// box alone, and the index label on the whole content block. Returns early if the row is
        /// already disposed, since it may run late through BeginInvoke.
        /// </summary>
        private void LayoutRow()
        {
            if (Container == null || InputBox == null || Container.IsDisposed) return;
            int rowHeight = DpiHelper.S(tiled ? RowHeightTiled : (descsVisible ? RowHeightExpanded : RowHeightCollapsed));
            if (Container.Height != rowHeight) Container.Height = rowHeight;

            int inputH = InputBox.Height;
            int gap = descsVisible ? DpiHelper.S(DescGap) : 0;
            int descH = descsVisible ? DescBox.Height : 0;  // 说明框隐藏时不占用高度
            int contentHeight = inputH + gap + descH;
            int containerMarginTop = Container.Margin.Top;
            int containerMarginBottom = Container.Margin.Bottom;
            // For example, a row 62 high with an input box of 26, gap 4, description box 22 and
            // margins of 1 and 1 gives content 52, space 62 - 52 - 2 = 8 and contentTop 4.
            int availableHeight = rowHeight - contentHeight - containerMarginTop - containerMarginBottom;
            int contentTop = (availableHeight / 2);
            // Content taller than the row would give a negative top, so it is clamped to the row's
            // top edge.
            if (contentTop < 0) contentTop = 0;

            InputBox.Top = contentTop;
            if (descsVisible)
            {
                DescBox.Top = contentTop + inputH + gap;
                descPlaceholder.Location = new Point(DescBox.Left + DpiHelper.S(6), DescBox.Top + DpiHelper.S(2));
                descPlaceholder.Size = new Size(DescBox.Width - DpiHelper.S(12), DescBox.Height - DpiHelper.S(4));
            }

            // Example: input height 26 and button height 26 give an offset of 0, so the buttons
            // line up with the input box.
            SendButton.Top = contentTop + (inputH - SendButton.Height) / 2;
            RemoveButton.Top = SendButton.Top;
            // When descriptions are hidden, contentHeight is just the input height, so the label
            // centers on the input box.
            lblIndex.Top = contentTop + (contentHeight - lblIndex.Height) / 2;

            // Puts the line flush with the bottom edge whatever row height was chosen.
            separator.Top = rowHeight - separator.Height;
        }
        
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the input box sends just like the button; other keys pass through.
            if (e.KeyCode == Keys.Return) SendData();
        }
        
        private void SendButton_Click(object sender, EventArgs e)
        {
            SendData();
        }

        /// <summary>
        /// Leading and trailing whitespace is cut before sending; text that is empty after trimming
        /// sends nothing.
        /// </summary>
        private void SendData()
        {
            string data = InputBox.Text.Trim();
            if (!string.IsNullOrEmpty(data))
                parentForm.SendUdpData(data, index);
        }
        
        private void RemoveButton_Click(object sender, EventArgs e)
        {
            // Removal happens only after the user confirms; the prompt names the row by its
            // current index.
            if (MessageBox.Show(string.Format("确定要删除第 {0} 行吗？", index), "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                parentForm.RemoveCommandRow(this);
        }
        
        /// <summary>
        /// Only the left button starts tracking; isDragging is cleared so a new press can start a
        /// new drag.
        /// </summary>
        private void Container_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mouseDownPoint = e.Location;
                isDragging = false;
            }
        }
        
        private void Container_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !isDragging)
            {
                // A move of more than 5 pixels on either axis from the press point counts as a
                // drag, so small jitter during a click does not start one.
                if (Math.Abs(e.X - mouseDownPoint.X) > 5 || Math.Abs(e.Y - mouseDownPoint.Y) > 5)
                {
                    isDragging = true;
                    parentForm.StartDrag(this);
                    // The row itself is the drag data, which the drag handlers on other rows read
                    // back by type; DoDragDrop returns only when the drag ends.
                    Container.DoDragDrop(this, DragDropEffects.Move);
                }
            }
        }
        
        /// <summary>
        /// EndDrag is called on the mouse-up only if this press actually started a drag; plain
        /// clicks call nothing on the parent.
        /// </summary>
        private void Container_MouseUp(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                parentForm.EndDrag(this);
                isDragging = false;
            }
        }
        
        /// <summary>
        /// Only CommandRow data is accepted; for any other data the effect stays as given and the
        /// row is not a target.
        /// </summary>
        private void Container_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(CommandRow)))
                e.Effect = DragDropEffects.Move;
        }
        
        private void Container_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(CommandRow)))
            {
                e.Effect = DragDropEffects.Move;
                var draggedRow = e.Data.GetData(typeof(CommandRow)) as CommandRow;
                // Hovering over the dragged row itself is ignored; over any other row the parent
                // is told once per DragOver event, which repeats while the pointer moves.
                if (draggedRow != null && draggedRow != this)
                    parentForm.DragOverRow(this);
            }
        }
        
        /// <summary>
        /// The drop target reports the end of the drag for the dragged row, not for itself.
        /// </summary>
        private void Container_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(CommandRow)))
            {
                var draggedRow = e.Data.GetData(typeof(CommandRow)) as CommandRow;
                if (draggedRow != null)
                    parentForm.EndDrag(draggedRow);
            }
        }
        
        /// <summary>
        /// Changes the number used by the label, by sends and by the delete prompt together.
        /// </summary>
        public void UpdateIndex(int newIndex)
        {
            index = newIndex;
            lblIndex.Text = string.Format("{0:D2}", newIndex);
        }

        /// <summary>
        /// The hint is kept hidden whenever the description box is hidden, empty or focused;
        /// LayoutRow then picks the new height.
        /// </summary>
        public void SetDescVisible(bool visible)
        {
            descsVisible = visible;
            DescBox.Visible = visible;
            descPlaceholder.Visible = visible && DescBox.Text.Length == 0 && !DescBox.Focused;
            LayoutRow();
        }

        /// <summary>
        /// Calls with the current value do nothing, so repeated calls with the same value cost no
        /// layout.
        /// </summary>
        public void SetTiled(bool value)
        {
            if (tiled == value) return;
            tiled = value;

            // tiled=true：行容器宽度 = 指令框 + 两个按钮 + 边距 ≈ 340
            Container.Width    = DpiHelper.S(tiled ? 340 : 690);
            InputBox.Width     = DpiHelper.S(tiled ? 168 : 460);
            SendButton.Size    = DpiHelper.Sz(55, 26);
            RemoveButton.Size  = DpiHelper.Sz(55, 26);
            // LayoutRow, called below, sets the button Top values again, so only the horizontal
            // positions chosen here remain.
            SendButton.Location = DpiHelper.Pt(tiled ? 216 : 510, SendButton.Top);
            RemoveButton.Location = DpiHelper.Pt(tiled ? 277 : 588, RemoveButton.Top);
            separator.Width    = DpiHelper.S(tiled ? 340 : 690);

            LayoutRow();
        }

        /// <summary>
        /// Repaints every child with the current theme colors; the buttons are left with their own
        /// colors.
        /// </summary>
        public void ApplyTheme()
        {
            Container.BackColor = ThemeManager.ControlBackgroundColor;

            foreach (Control ctrl in Container.Controls)
            {
                // The hint is a Label too, so it must be matched before the general Label branch
                // or it would get the index colors; its background follows whether the description
                // box has focus.
                if (ctrl == descPlaceholder)
                {
                    ctrl.BackColor = DescBox.Focused ? ThemeManager.FocusInputColor : ThemeManager.InputBackgroundColor;
                    ctrl.ForeColor = ThemeManager.PlaceholderColor;
                }
                else if (ctrl is Label lbl)
                {
                    lbl.BackColor = ThemeManager.IndexBackgroundColor;
                    lbl.ForeColor = ThemeManager.IndexTextColor;
                }
                else if (ctrl is TextBox txt)
                {
                    txt.BackColor = ThemeManager.InputBackgroundColor;
                    txt.ForeColor = (txt == DescBox) ? ThemeManager.DescTextColor : ThemeManager.TextColor;
                }
                else if (ctrl is Panel pnl && pnl.Height == 1)
                {
                    // The separator is the only child Panel, and it is found by its one-pixel
                    // height.
                    pnl.BackColor = ThemeManager.RowSeparatorColor;
                }
            }
        }

        public void Dispose()
        {
            // Disposing the panel also disposes the child controls added to it; the tooltip is
            // a component of its own.
            inputToolTip?.Dispose();
            Container?.Dispose();
        }
    }

    /// <summary>
    /// 编辑对话框
    /// </summary>
    public class ContentEditDialog : Form
    {
        private RichTextBox txtContent;
        private Button btnOk;
        private Button btnCancel;
        private Button btnFormat;
        
        /// <summary>
        /// Holds the starting text until OK is clicked; Cancel leaves it unchanged, so callers
        /// should read it only after an OK result.
        /// </summary>
        public string Content { get; private set; }
        
        public ContentEditDialog(string content)
        {
            Content = content;
            InitDialog();
            // The text is loaded after InitDialog because txtContent is created there.
            txtContent.Text = content;
        }
        
        private void InitDialog()
        {
            DpiHelper.Initialize(this);
            this.Text = "编辑内容";
            this.Size = DpiHelper.Sz(700, 420);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = ThemeManager.BackgroundColor;
            this.Font = new Font("Microsoft YaHei", 9.0f);
            
            // No word wrap and scroll bars both ways keep long lines intact; AcceptsTab lets Tab
            // insert a tab instead of moving focus.
            txtContent = new RichTextBox
            {
                Location = DpiHelper.Pt(15, 15),
                Size = DpiHelper.Sz(655, 300),
                Font = new Font("Consolas", 10.0f),
                BackColor = ThemeManager.InputBackgroundColor,
                ForeColor = ThemeManager.TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap = false,
                AcceptsTab = true
            };
            DarkScrollBarHelper.Apply(txtContent);

            btnFormat = new Button
            {
                Text = "JSON 格式化",
                Location = DpiHelper.Pt(15, 330),
                Size = DpiHelper.Sz(110, 30),
                BackColor = ThemeManager.BlueButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 }
            };
            btnFormat.Click += (s, e) => FormatJson();
            
            var btnMinify = new Button
            {
                Text = "JSON 压缩",
                Location = DpiHelper.Pt(135, 330),
                Size = DpiHelper.Sz(110, 30),
                BackColor = Color.FromArgb(102, 16, 242),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 }
            };
            btnMinify.Click += (s, e) => MinifyJson();
            
            btnOk = new Button
            {
                Text = "确定",
                Location = DpiHelper.Pt(480, 330),
                Size = DpiHelper.Sz(90, 30),
                BackColor = ThemeManager.GreenButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.OK
            };
            // Copies the edited text into Content before closing; the button's DialogResult makes
            // ShowDialog return OK.
            btnOk.Click += (s, e) => { Content = txtContent.Text; Close(); };
            
            btnCancel = new Button
            {
                Text = "取消",
                Location = DpiHelper.Pt(580, 330),
                Size = DpiHelper.Sz(90, 30),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.Cancel
            };
            
            this.Controls.AddRange(new Control[] { txtContent, btnFormat, btnMinify, btnOk, btnCancel });
            // Enter and Escape map to the OK and Cancel buttons through AcceptButton and
            // CancelButton.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }
        
        /// <summary>
        /// Empty or whitespace-only text is left as it is; any exception while formatting shows a
        /// warning and keeps the text unchanged, since it is replaced only after formatting
        /// succeeds.
        /// </summary>
        private void FormatJson()
        {
            try
            {
                string json = txtContent.Text.Trim();
                if (string.IsNullOrEmpty(json)) return;
                
                // 简单的格式化
                string formatted = FormatJsonString(json);
                txtContent.Text = formatted;
            }
            catch
            {
                MessageBox.Show("不是有效的JSON格式", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        
        private void MinifyJson()
        {
            try
            {
                string json = txtContent.Text.Trim();
                if (string.IsNullOrEmpty(json)) return;
                
                StringBuilder result = new StringBuilder();
                bool inString = false, escaped = false;
                for (int i = 0; i < json.Length; i++)
                {
                    char c = json[i];
                    // A quote toggles string state unless an unescaped backslash comes before it.
                    // Spaces, tabs and line breaks are removed only outside strings, so { "a b": 1
                    // } becomes {"a b":1}.
                    if (c == '"' && !escaped)
                        inString = !inString;
                    // Two backslashes in a row cancel out: in "x\\" the first sets escaped and the
                    // second clears it, so the quote after them ends the string.
                    escaped = inString && c == '\\' && !escaped;
                    if (!inString && (c == ' ' || c == '\t' || c == '\r' || c == '\n'))
                        continue;
                    result.Append(c);
                }
                txtContent.Text = result.ToString();
            }
            catch
            {
                MessageBox.Show("不是有效的JSON格式", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        
        /// <summary>
        /// Rewrites JSON with two-space indentation by scanning characters: text inside strings is
        /// copied as it is, whitespace outside strings is dropped, brackets and commas start new
        /// lines, and a colon gets one space after it. There is no validation, so malformed input
        /// is reformatted rather than rejected.
        /// </summary>
        private string FormatJsonString(string json)
        {
            StringBuilder result = new StringBuilder();
            int indent = 0;
            bool inString = false;
            char prev = ' ';
            
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                
                // A quote preceded by an unescaped backslash does not toggle inString, so \" stays
                // inside the string.
                if (c == '"' && prev != '\\')
                    inString = !inString;
                
                if (inString)
                {
                    result.Append(c);
                    // After a backslash, prev is reset to a space instead of the character, so an
                    // escaped backslash does not make the next quote look escaped: in "a\\" the
                    // closing quote still ends the string.
                    prev = prev == '\\' ? ' ' : c;
                    continue;
                }
                
                switch (c)
                {
                    case '[':
                    case '{':
                        // Opening brackets go on their own line end and raise the indent by one
                        // level; {"a":[1,2]} becomes "{", then "  \"a\": [", "    1,", "    2", "
                        // ]", "}".
                        result.Append(c);
                        result.AppendLine();
                        indent++;
                        result.Append(new string(' ', indent * 2));
                        break;
                    case ']':
                    case '}':
                        result.AppendLine();
                        // Closing brackets outdent before they are written; if closers outnumber
                        // openers the indent goes negative, new string throws, and FormatJson
                        // shows its warning. An empty {} becomes "{", an indented blank line, then
                        // "}".
                        indent--;
                        result.Append(new string(' ', indent * 2));
                        result.Append(c);
                        break;
                    case ',':
                        result.Append(c);
                        result.AppendLine();
                        result.Append(new string(' ', indent * 2));
                        break;
                    case ':':
                        // Any spaces around the colon in the input are dropped by the default
                        // branch, so the output always has exactly ": ".
                        result.Append(": ");
                        break;
                    default:
                        // Whitespace outside strings is removed, so the input's own indentation is
                        // replaced by the computed one.
                        if (!char.IsWhiteSpace(c) || inString)
                            result.Append(c);
                        break;
                }
                prev = c;
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// 预设名称输入对话框
    /// </summary>
    public class PresetNameDialog : Form
    {
        private TextBox txtName;
        private ListBox lstPresets;
        /// <summary>
        /// List positions match lstPresets item positions, because the names are added in this
        /// order and the list is not changed afterward; load handlers depend on that to index
        /// presetList.
        /// </summary>
        private List<Preset> presetList;
        private UdpSendForm parentForm;

        /// <summary>
        /// PresetName is set only by Save; IsLoad tells the caller a preset was already applied
        /// through the parent form.
        /// </summary>
        public string PresetName { get; private set; }
        public bool IsLoad { get; private set; }

        public PresetNameDialog(UdpSendForm parent, List<Preset> existingPresets)
        {
            this.parentForm = parent;
            // A null list is treated as empty, so the dialog still opens with no entries.
            this.presetList = existingPresets ?? new List<Preset>();
            InitDialog();
        }

        private void InitDialog()
        {
            try
            {
                // Any failure here is ignored and the dialog is built anyway.
                DpiHelper.Initialize(this);
            }
            catch { }
            this.Text = "预设管理";
            this.Size = DpiHelper.Sz(420, 430);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = ThemeManager.BackgroundColor;
            this.Font = new Font("Microsoft YaHei", 9.0f);

            try
            {
                // The icon is taken from an embedded resource if present; a missing resource gives
                // a null stream and the default icon.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("UdpSendTool.app.ico"))
                {
                    if (stream != null) this.Icon = new Icon(stream);
                }
            }
            catch { }

            Label lblName = new Label
            {
                Text = "预设名称:",
                Location = DpiHelper.Pt(15, 18),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.0f),
                ForeColor = ThemeManager.SecondaryTextColor,
                BackColor = Color.Transparent
            };
            
            txtName = new TextBox
            {
                Location = DpiHelper.Pt(90, 15),
                Size = DpiHelper.Sz(300, 22),
                Font = new Font("Consolas", 9.0f),
                BackColor = ThemeManager.InputBackgroundColor,
                ForeColor = ThemeManager.TextColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            
            // Captured by both lambdas: while a list selection copies its name into the text box,
            // the flag stops TextChanged from clearing that same selection. Typing a name by hand
            // does clear it, so Load then needs a new selection.
            bool selectingPreset = false;
            txtName.TextChanged += (s, e) => {
                if (!selectingPreset)
                    lstPresets.ClearSelected();
            };
            
            Label lblList = new Label
            {
                Text = "已有预设（双击载入 / 点确定保存）:",
                Location = DpiHelper.Pt(15, 50),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 8.5f),
                ForeColor = ThemeManager.SecondaryTextColor,
                BackColor = Color.Transparent
            };

            lstPresets = new ListBox
            {
                Location = DpiHelper.Pt(15, 72),
                Size = DpiHelper.Sz(375, 255),
                Font = new Font("Microsoft YaHei", 9.0f),
                BackColor = ThemeManager.InputBackgroundColor,
                ForeColor = ThemeManager.TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };
            DarkScrollBarHelper.Apply(lstPresets);

            foreach (var item in presetList)
                lstPresets.Items.Add(item.Name);

            // Choosing an entry fills the name box, so Save with a selected item reuses its name.
            lstPresets.SelectedIndexChanged += (s, e) => {
                if (lstPresets.SelectedItem != null)
                {
                    selectingPreset = true;
                    txtName.Text = lstPresets.SelectedItem.ToString();
                    selectingPreset = false;
                }
            };

            // Double-click loads at once: the preset is applied on the parent before the dialog
            // closes. Close without a DialogResult makes ShowDialog return Cancel, so callers must
            // check IsLoad.
            lstPresets.DoubleClick += (s, e) => {
                if (lstPresets.SelectedItem != null)
                {
                    int idx = lstPresets.SelectedIndex;
                    if (idx >= 0 && idx < presetList.Count)
                    {
                        parentForm.ApplyPreset(presetList[idx]);
                        this.IsLoad = true;
                        this.Close();
                    }
                }
            };

            Button btnSave = new Button
            {
                Text = "保存",
                Location = DpiHelper.Pt(30, 345),
                Size = DpiHelper.Sz(90, 32),
                BackColor = ThemeManager.GreenButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 }
            };
            // Blank or whitespace-only names are rejected with a message and the dialog stays
            // open; a valid name is stored trimmed.
            btnSave.Click += (s, e) => {
                PresetName = txtName.Text.Trim();
                if (string.IsNullOrWhiteSpace(PresetName))
                {
                    MessageBox.Show("预设名称不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                this.IsLoad = false;
                // Only Save yields OK, and the caller reads PresetName for saving.
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            Button btnLoad = new Button
            {
                Text = "载入",
                Location = DpiHelper.Pt(130, 345),
                Size = DpiHelper.Sz(90, 32),
                BackColor = ThemeManager.BlueButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 }
            };
            // Same path as double-click, but without a selection the user is told to pick one
            // first.
            btnLoad.Click += (s, e) => {
                if (lstPresets.SelectedItem == null)
                {
                    MessageBox.Show("请先选择一个预设", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                int idx = lstPresets.SelectedIndex;
                // The range check guards against a selection whose position has no matching preset
                // in the list.
                if (idx >= 0 && idx < presetList.Count)
                {
                    parentForm.ApplyPreset(presetList[idx]);
                    this.IsLoad = true;
                    this.Close();
                }
            };

            Button btnCancel = new Button
            {
                Text = "取消",
                Location = DpiHelper.Pt(300, 345),
                Size = DpiHelper.Sz(90, 32),
                BackColor = ThemeManager.GrayButtonColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9.0f),
                FlatAppearance = { BorderSize = 0 },
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] { lblName, txtName, lblList, lstPresets, btnSave, btnLoad, btnCancel });
            // Enter triggers Save and Escape triggers Cancel.
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }
    }
}
