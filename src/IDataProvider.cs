using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Источник или приёмник данных обмена (файл и т.п.).
	/// </summary>
	public interface IDataProvider
	{
		bool InitExchange(string initializationString, ExchangeDirection direction);
		object RetrieveData(params object[] parameters);
		bool SendData(object value, params object[] parameters);
		void CloseExchange();
		bool ResetExchange();
	}
}
