using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Обработчик события об окончании работы.
	/// </summary>
	public delegate void WorkCompletedEventHandler(object sender, WorkCompleteInfo e);
}
