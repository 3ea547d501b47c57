// Stand-in for the conversion state store: remembers, in an XML file beside an exchange file, its
// last write time and the version it was converted with.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Alnotor.Conversion.Exchange
{
	public static class ExchangeInfo
	{
		public static bool IsNeedConvertXml(string fileName, string version)
		{
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return false;
			string infoFile = InfoFileName(fileName);
			if (!File.Exists(infoFile)) return true;
			XElement info = XElement.Load(infoFile);
			return (string)info.Attribute("LastWriteTime") != WriteTime(fileName) || (string)info.Attribute("Version") != (version ?? "");
		}

		public static void SetConvertInfoXml(string fileName, string version)
		{
			XElement info = new XElement("ConvertInfo",
				new XAttribute("LastWriteTime", WriteTime(fileName)),
				new XAttribute("Version", version ?? ""));
			info.Save(InfoFileName(fileName));
		}

		private static string InfoFileName(string fileName)
		{
			return fileName + ".info.xml";
		}

		private static string WriteTime(string fileName)
		{
			return File.GetLastWriteTimeUtc(fileName).Ticks.ToString(CultureInfo.InvariantCulture);
		}
	}
}
