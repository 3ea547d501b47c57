// Stand-in for the template-expression engine: named variables and "{A.B.C}" tags resolved
// through properties and extra fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Alnotor.Warehouse;

namespace Alnotor.Parsing
{
	public class Session
	{
		private static readonly Session activeSession = new Session();
		private static readonly Regex tagPattern = new Regex(@"\{[^{}]*\}");
		private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

		private Session()
		{
		}

		public static Session ActiveSession
		{
			get { return activeSession; }
		}

		public void SetWithoutEvent(string name, object value)
		{
			variables[name] = value;
		}

		/// <summary>
		/// Resolves "A.B.C" or "{A.B.C}": variable A, then each member; null as soon as one is missing.
		/// </summary>
		public object FindTemplateValue(string tag, bool ignoreCase = false)
		{
			if (tag == null) return null;
			string[] parts = tag.Trim().TrimStart('{').TrimEnd('}').Trim().Split('.');
			object value;
			if (!variables.TryGetValue(parts[0].Trim(), out value)) return null;
			for (int i = 1; i < parts.Length && value != null; i++)
			{
				value = FindMember(value, parts[i].Trim(), ignoreCase);
			}
			return value;
		}

		/// <summary>
		/// A text that is one tag gives the tag's value; otherwise each tag is replaced by its text.
		/// </summary>
		public object ProcessTemplate(string text)
		{
			if (text == null) return null;
			Match single = tagPattern.Match(text.Trim());
			if (single.Success && single.Length == text.Trim().Length) return FindTemplateValue(single.Value);
			return tagPattern.Replace(text, m => Convert.ToString(FindTemplateValue(m.Value), CultureInfo.CurrentCulture) ?? "");
		}

		private static object FindMember(object target, string name, bool ignoreCase)
		{
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
			if (ignoreCase) flags |= BindingFlags.IgnoreCase;
			PropertyInfo property = target.GetType().GetProperty(name, flags);
			if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(target, null);
			Expandable expandable = target as Expandable;
			return expandable == null ? null : expandable.GetField(name);
		}
	}
}
