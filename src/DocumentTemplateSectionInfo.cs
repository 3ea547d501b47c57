using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Раздел шаблона документа (#Document, #CurrentItems и т.п.).
	/// </summary>
	public class DocumentTemplateSectionInfo
	{
		public DocumentTemplateSectionInfo(string name)
		{
			this.Name = name;
			this.OriginalNameValue = name;
			this.Items = new DocumentTemplateItemInfoCollection();
		}

		public string Name { get; private set; }
		/// <summary>
		/// Имя раздела, как оно записано в шаблоне.
		/// </summary>
		public string OriginalNameValue { get; set; }
		public DocumentTemplateItemInfoCollection Items { get; private set; }
	}
}
