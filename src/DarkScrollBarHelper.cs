using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace UdpSendTool
{
	/// <summary>
	/// 伪暗色滚动条：让 Windows 将滚动条绘制为暗色主题样式（DarkMode_Explorer 样式）
	/// 不覆盖 OnPaint / WndProc，完全交给 Windows 原生渲染
	/// </summary>
	internal static class DarkScrollBarHelper
	{
		[DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
		private static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string subAppList);

		/// <summary>
		/// 对控件应用暗色滚动条（DarkMode_Explorer）
		/// 在控件构造函数中即可调用，HandleCreated 时会自动补上
		/// </summary>
		internal static void Apply(Control control)
		{
			if (control == null) return;
			// 如果句柄已经创建（比如在窗体构造函数中调用，控件已在 Controls 集合中），直接应用
			ApplyNow(control);
			// 同时订阅 HandleCreated 以覆盖后续重建句柄的情况
			control.HandleCreated += (s, e) => ApplyNow(control);
		}

		/// <summary>
		/// 立即应用暗色滚动条样式（控件句柄必须已存在）
		/// </summary>
		internal static void ApplyNow(Control control)
		{
			// Without a handle there is nothing to theme yet; the HandleCreated hook from Apply
			// handles that case.
			if (control == null || !control.IsHandleCreated) return;
			// 使用 "DarkMode_Explorer" 子样式
			string themeName = ThemeManager.CurrentTheme == AppTheme.Dark ? "DarkMode_Explorer" : null;
			try
			{
				// The return code is ignored.
				SetWindowTheme(control.Handle, themeName, null);
			}
			catch { }
		}
	}
}
