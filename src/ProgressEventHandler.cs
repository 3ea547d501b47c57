using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик события о ходе выполнения.
	/// </summary>
	public delegate void ProgressEventHandler(object sender, ProgressInfo e);
}
