/*
 * Formats the executing assembly's version as strings prefixed with "v". Both properties use the
 * one value read when the class is first used.
 */
using System;
using System.Reflection;

namespace UdpSendTool
{
	/// <summary>
	/// 统一读取 AssemblyVersion，所有显示版本号的地方都用这个类
	/// </summary>
	public static class AppVersion
	{
		/// <summary>
		/// If this is null, both properties fall back to all-zero strings.
		/// </summary>
		private static readonly Version _version = Assembly.GetExecutingAssembly().GetName().Version;

		/// <summary>完整格式：v1.0.0.0</summary>
		public static string Full
		{
			get
			{
				if (_version == null) return "v0.0.0.0";
				return $"v{_version.Major}.{_version.Minor}.{_version.Build}.{_version.Revision}";
			}
		}

		/// <summary>短格式：v1.0.0</summary>
		public static string Display
		{
			get
			{
				if (_version == null) return "v0.0.0";
				return $"v{_version.Major}.{_version.Minor}.{_version.Build}";
			}
		}
	}
}
