/*
 * Holds a named document template as an ordered list of sections, and can look up a section by its
 * exact, case-sensitive name.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Шаблон документа: разделы в порядке их следования в файле.
	/// </summary>
	public class DocumentTemplateInfo
	{
		public DocumentTemplateInfo(string name)
		{
			this.Name = name;
			this.Sections = new DocumentTemplateSectionInfoCollection();
		}

		public string Name { get; private set; }
		public DocumentTemplateSectionInfoCollection Sections { get; private set; }
	}

	public class DocumentTemplateSectionInfoCollection : List<DocumentTemplateSectionInfo>
	{
		public DocumentTemplateSectionInfo this[string name]
		{
			// Find returns the first section with that name, or null when none matches, so any
			// later section with the same name is never returned here.
			get { return this.Find(s => s.Name == name); }
		}
	}
}
