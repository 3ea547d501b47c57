using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Ошибка настройки синхронизации, прерывающая работу.
	/// </summary>
	public class SyncException : Exception
	{
		public SyncException(string message)
			: base(message)
		{
		}
	}
}
