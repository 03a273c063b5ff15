/*
 * Supplies the UI palette. Most colors are computed on each read from the static CurrentTheme,
 * which selects a dark or light variant. Switching CurrentTheme therefore changes every later read
 * without any other call. The button and log colors are fixed and do not depend on the theme.
 */
using System.Drawing;

namespace UdpSendTool
{
	public static class ThemeManager
	{
		/// <summary>
		/// This property is shared by all readers, including DarkScrollBarHelper when it picks the
		/// scroll bar style. Until it is set, it holds the default value of AppTheme.
		/// </summary>
		public static AppTheme CurrentTheme { get; set; }

		/// <summary>
		/// In dark mode the background (30) is darker than control (45) and input (55) backgrounds,
		/// giving layered shades.
		/// </summary>
		public static Color BackgroundColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(30, 30, 30) : Color.FromArgb(250, 250, 250);

		public static Color ControlBackgroundColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(45, 45, 45) : Color.White;

		public static Color InputBackgroundColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(55, 55, 55) : Color.White;

		public static Color TextColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(30, 30, 30);

		public static Color SecondaryTextColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(160, 160, 160) : Color.FromArgb(80, 80, 80);

		/// <summary>描述文字专用颜色（主题感知）：浅色模式用中灰深灰，暗色模式用浅灰</summary>
		public static Color DescTextColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(115, 115, 115);

		/// <summary>占位符文字专用颜色：浅色模式用中灰，暗色模式用浅灰</summary>
		public static Color PlaceholderColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(138, 138, 138) : Color.FromArgb(140, 140, 140);

		/// <summary>
		/// Used for focused inputs. In dark mode it is lighter than InputBackgroundColor (72 vs
		/// 55). In light mode it is a faint blue tint rather than white.
		/// </summary>
		public static Color FocusInputColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(72, 72, 72) : Color.FromArgb(243, 247, 255);

		public static Color TitleColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(33, 37, 41);

		public static Color SeparatorColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(220, 220, 220);

		public static Color IndexBackgroundColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(60, 60, 60) : Color.FromArgb(240, 240, 240);

		public static Color IndexTextColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(100, 100, 100);

		public static Color RowSeparatorColor =>
			CurrentTheme == AppTheme.Dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(230, 230, 230);

		/// <summary>
		/// These colors are the same in every theme.
		/// </summary>
		public static Color GreenButtonColor => Color.FromArgb(40, 167, 69);
		public static Color RedButtonColor => Color.FromArgb(220, 53, 69);
		public static Color BlueButtonColor => Color.FromArgb(0, 123, 255);
		public static Color GrayButtonColor => Color.FromArgb(108, 117, 125);

		/// <summary>
		/// The send and receive log colors reuse the green and blue button values.
		/// </summary>
		public static Color LogSendColor => Color.FromArgb(40, 167, 69);
		public static Color LogReceiveColor => Color.FromArgb(0, 123, 255);
		/// <summary>
		/// Errors use the named Red (255,0,0) rather than a theme-aware shade.
		/// </summary>
		public static Color LogErrorColor => Color.Red;
	}
}
