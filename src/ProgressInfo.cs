using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Объект для получения информации о ходе процесса.
	/// </summary>
	public class ProgressInfo : EventArgs
	{
		int progress;
		string message;
		bool iserror;

		/// <summary>
		/// Progress holds the running total that Synchronizer.OnProgress accumulates, not the step
		/// passed by the caller.
		/// </summary>
		public ProgressInfo(int progress, string message, bool iserror)
		{
			this.progress = progress;
			this.message = message;
			this.iserror = iserror;
		}

		/// <summary>
		/// Текущее значение прогресса.
		/// </summary>
		public int Progress { get { return this.progress; } }

		/// <summary>
		/// Сообщение
		/// </summary>
		public string Message { get { return this.message; } }


		/// <summary>
		/// Возвращает или задает значение, указывающее, содержит данное сообщение описание ошибки.
		/// </summary>
		public bool IsError
		{
			get { return iserror; }
		}
	}
}
