using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Направление обмена: чтение из источника, запись в него или и то и другое.
	/// </summary>
	public enum ExchangeDirection
	{
		From,
		To,
		Both
	}
}
