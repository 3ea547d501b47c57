using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Поле раздела шаблона документа.
	/// </summary>
	public class DocumentTemplateItemInfo
	{
		public DocumentTemplateItemInfo(DocumentTemplateSectionInfo section, string name)
		{
			this.Section = section;
			this.Name = name;
			this.OriginalNameValue = name;
		}

		public DocumentTemplateSectionInfo Section { get; private set; }
		public string Name { get; private set; }
		/// <summary>
		/// Текст поля, как он записан в шаблоне.
		/// </summary>
		public string OriginalNameValue { get; set; }
	}
}
