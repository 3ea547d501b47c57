using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик события о ходе выполнения.
	/// </summary>
	public delegate void ProgressEventHandler(object sender, ProgressInfo e);

	/// <summary>
	/// Обработчик события об окончании работы.
	/// </summary>
	public delegate void WorkCompletedEventHandler(object sender, WorkCompleteInfo e);
}
