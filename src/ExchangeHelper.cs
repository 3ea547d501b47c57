using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Общие операции обмена: сравнение имён колонок, разбор имён разделов, архивирование файлов
	/// и загрузка скриптов-обработчиков.
	/// </summary>
	public static class ExchangeHelper
	{
		/// <summary>
		/// True when value equals one of the '|'-separated aliases, ignoring case and outer spaces.
		/// </summary>
		public static bool CheckName(string aliases, string value)
		{
			if (aliases == null || value == null) return false;
			foreach (string alias in aliases.Split('|'))
			{
				if (String.Equals(alias.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		internal static string TranslateName(Dictionary<string, string> mapping, string value)
		{
			if (String.IsNullOrEmpty(value)) return value;
			foreach (KeyValuePair<string, string> pair in mapping)
			{
				if (CheckName(pair.Key, value)) return pair.Value;
			}
			return value;
		}

		/// <summary>
		/// "{Name}" and "\"Name\"" both give Name.
		/// </summary>
		public static string TrimBracesAndQuotes(string value)
		{
			return value == null ? null : value.Trim().Trim('{', '}', '"').Trim();
		}

		public static bool IsEnds(string value, string[] endings)
		{
			if (value == null) return false;
			foreach (string ending in endings)
			{
				if (value.EndsWith(ending)) return true;
			}
			return false;
		}

		public static bool IsDocumentName(string name)
		{
			return String.Equals(name, "Document", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// "Document.Tables.Серии" and "Tables.Серии" both give "Серии".
		/// </summary>
		public static string GetDocumentTableNameOnly(string name)
		{
			foreach (string prefix in new string[] { "Document.", "Tables." })
			{
				if (name.StartsWith(prefix)) name = name.Substring(prefix.Length);
			}
			return name;
		}

		public static string ToLowerInternal(string value)
		{
			return value == null ? "" : value.Trim().ToLowerInvariant();
		}

		/// <summary>
		/// Копирует файл в папку архива с отметкой времени и удаляет его; без папки ничего не делает.
		/// </summary>
		public static void BackupFile(string archiveFolder, string file)
		{
			if (String.IsNullOrEmpty(archiveFolder))
				return;

			File.Copy(file, Path.Combine(archiveFolder,
				DateTime.Now.ToString("dd.MM.yy HH.mm") + " " + Path.GetFileName(file)), true);
			File.Delete(file);
		}

		/// <summary>
		/// Компилирует скрипт и возвращает экземпляр первого класса, реализующего T; null, если файла нет.
		/// </summary>
		public static T GetClassFromAssembly<T>(string scriptFile, List<string> excludeAssemblies) where T : class
		{
			if (!File.Exists(scriptFile)) return null;

			CompilerParameters parameters = new CompilerParameters();
			parameters.GenerateInMemory = true;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.IsDynamic || String.IsNullOrEmpty(assembly.Location)) continue;
				if (excludeAssemblies != null && excludeAssemblies.Contains(assembly.GetName().Name)) continue;
				parameters.ReferencedAssemblies.Add(assembly.Location);
			}

			using (CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				CompilerResults results = provider.CompileAssemblyFromFile(parameters, scriptFile);
				if (results.Errors.HasErrors)
				{
					StringBuilder errors = new StringBuilder();
					foreach (CompilerError error in results.Errors)
					{
						if (!error.IsWarning) errors.AppendLine(error.ToString());
					}
					throw new Exception(String.Format("Ошибка компиляции скрипта '{0}':\r\n{1}", scriptFile, errors));
				}
				foreach (Type type in results.CompiledAssembly.GetTypes())
				{
					if (type.IsClass && typeof(T).IsAssignableFrom(type)) return (T)Activator.CreateInstance(type);
				}
			}
			return null;
		}
	}
}
