/*
 * Holds the application settings: target address and port, hex mode, theme choice, display flags
 * and the Commands and Descs lists.
 */
using System.Collections.Generic;

namespace UdpSendTool
{
	public class AppConfig
	{
		public string TargetIP { get; set; }
		public int TargetPort { get; set; }
		public bool HexMode { get; set; }
		public string Theme { get; set; }
		public bool ShowDescs { get; set; }
		public bool Tiled { get; set; }
		public bool ThemeExplicit { get; set; }
		public List<string> Commands { get; set; }
		public List<string> Descs { get; set; }

		public AppConfig()
		{
			TargetIP = "127.0.0.1";
			TargetPort = 8080;
			HexMode = false;
			Theme = "Light";
			ShowDescs = true;
			Tiled = false;
			ThemeExplicit = false;
			Commands = new List<string>();
			Descs = new List<string>();
		}
	}
}
