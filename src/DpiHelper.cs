/*
 * Scales pixel values by the DPI of a control relative to the 96 baseline. The factor stays 1
 * until Initialize succeeds.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UdpSendTool
{
	public static class DpiHelper
	{
		private static float _scale = 1f;

		public static void Initialize(Control control)
		{
			try
			{
				using (Graphics g = control.CreateGraphics())
				{
					_scale = g.DpiX / 96f;
				}
			}
			catch
			{
				_scale = 1f;
			}
		}

		/// <summary>
		/// The cast truncates: at 144 DPI the scale is 1.5, so S(7) gives 10.
		/// </summary>
		public static int S(int value) => (int)(value * _scale);

		public static float Scale => _scale;

		public static float FontSize(float size)
		{
			// Font sizes are returned unscaled.
			return size;
		}

		public static Size Sz(int w, int h) => new Size(S(w), S(h));

		public static Point Pt(int x, int y) => new Point(S(x), S(y));

		public static Padding Pd(int all) => new Padding(S(all));
	}
}
