// Stand-in for the data-collection XML serializer: model objects to and from XML text, the type
// picked by the root element's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Alnotor.DataCollection.Serialization;

namespace Alnotor.DataCollection.Xml
{
	public class XmlSerializer
	{
		private readonly List<Type> typeProvider = new List<Type>();

		/// <summary>
		/// The types Deserialize may create.
		/// </summary>
		public List<Type> TypeProvider
		{
			get { return typeProvider; }
		}

		public string Serialize(object obj)
		{
			XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
			using (StringWriter text = new StringWriter())
			{
				using (XmlWriter writer = XmlWriter.Create(text, settings))
				{
					new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(writer, obj);
				}
				return text.ToString();
			}
		}

		public object Deserialize(string xml)
		{
			string rootName;
			using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
			{
				reader.MoveToContent();
				rootName = reader.LocalName;
			}
			Type type = FindType(rootName);
			if (type == null) throw new InvalidOperationException(string.Format("Неизвестный тип объекта в XML: '{0}'.", rootName));
			using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
			{
				return new System.Xml.Serialization.XmlSerializer(type).Deserialize(reader);
			}
		}

		private Type FindType(string rootName)
		{
			foreach (string ns in SerializationContext.TryOutNamespaces)
			{
				string fullName = ns + "." + rootName;
				Type type = typeProvider.Find(t => t.FullName == fullName);
				if (type != null) return type;
			}
			return null;
		}
	}
}

namespace Alnotor.DataCollection.Serialization
{
	public static class SerializationContext
	{
		/// <summary>
		/// Namespaces tried, in order, for a root element's type.
		/// </summary>
		public static List<string> TryOutNamespaces = new List<string>();
	}
}
