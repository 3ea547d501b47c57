using System;

namespace Alnotor.ZalvaVik
{

	/// <summary>
	/// Объект для получения информации об окончании работы процесса.
	/// </summary>
	public class WorkCompleteInfo : EventArgs
	{
		string description;
		object result;

		public WorkCompleteInfo(string description)
			: this(null, description)
		{
		}

		/// <summary>
		/// Result is either a value such as a terminal id or the Exception that ended the work;
		/// null means success.
		/// </summary>
		public WorkCompleteInfo(object result, string description)
		{
			this.result = result;
			this.description = description;
		}

		/// <summary>
		/// Возвращает успешность или получение ошибок
		/// </summary>
		public string Description { get { return this.description; } }

		/// <summary>
		/// Возвращает результат выполнения операции
		/// </summary>
		public object Result { get { return this.result; } }
	}
}
