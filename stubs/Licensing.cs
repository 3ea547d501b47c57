// Stand-in for the licence server: no licence exists, so every check is refused.
using System;
using Alnotor.Infrastructure;

namespace Alnotor.Licensing
{
	/// <summary>
	/// The external system a tool registers as with the connector.
	/// </summary>
	public class LicenseExternalSystem
	{
		public string Type { get; set; }
		public bool RemoteCallsEnabled { get; set; }
	}

	public class LicenseManager
	{
		public enum DeviceType
		{
			Device
		}

		public static void CheckLicense(string[] licenseFolders, string terminalId, AppInstance app, string licenseKey, string environmentId, DeviceType deviceType, bool silent)
		{
			throw new Exception(string.Format("Лицензия для терминала '{0}' не найдена.", terminalId));
		}
	}
}
