using System;

namespace Alnotor.ZalvaVik
{
	/// <summary>
	/// Основа поставщиков данных, работающих с одним файлом.
	/// </summary>
	public abstract class FileBasedDataProviderBase : IDataProvider
	{
		public string Id { get; protected set; }
		public string Filename { get; private set; }
		public bool IsInited { get; protected set; }

		private ExchangeDirection direction;

		/// <summary>
		/// Запоминает файл и направление; открывает файл наследник.
		/// </summary>
		public virtual bool InitExchange(string initializationString, ExchangeDirection direction)
		{
			this.Filename = initializationString;
			this.direction = direction;
			this.IsInited = true;
			return IsInited;
		}

		public virtual void CloseExchange()
		{
			this.IsInited = false;
		}

		/// <summary>
		/// Закрывает обмен и открывает тот же файл заново.
		/// </summary>
		public bool ResetExchange()
		{
			CloseExchange();
			return InitExchange(this.Filename, this.direction);
		}

		public abstract object RetrieveData(params object[] parameters);
		public abstract bool SendData(object value, params object[] parameters);
	}
}
