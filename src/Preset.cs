/*
 * Describes a named setup: target address and port, a listen port, hex mode, and the Commands and
 * Descs lists. The constructor sets defaults and Clone makes a copy.
 */
using System.Collections.Generic;

namespace UdpSendTool
{
	public class Preset
	{
		public string Name { get; set; }
		public string TargetIP { get; set; }
		public int TargetPort { get; set; }
		public int ListenPort { get; set; }
		public bool HexMode { get; set; }
		public List<string> Commands { get; set; }
		public List<string> Descs { get; set; }

		public Preset()
		{
			Name = "新预设";
			TargetIP = "127.0.0.1";
			TargetPort = 8080;
			ListenPort = 9000;
			HexMode = false;
			Commands = new List<string>();
			Descs = new List<string>();
		}

		/// <summary>
		/// Builds new List instances, so adding to or removing from the clone's lists leaves this
		/// preset's lists unchanged. A null Descs becomes an empty list in the copy.
		/// </summary>
		public Preset Clone()
		{
			return new Preset
			{
				Name = this.Name,
				TargetIP = this.TargetIP,
				TargetPort = this.TargetPort,
				ListenPort = this.ListenPort,
				HexMode = this.HexMode,
				Commands = new List<string>(this.Commands),
				Descs = this.Descs != null ? new List<string>(this.Descs) : new List<string>()
			};
		}
	}
}
