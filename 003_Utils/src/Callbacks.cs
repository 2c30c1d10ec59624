using System;

namespace Utils
{
	/// <summary>
	/// Данные для callback-функций
	/// </summary>
	public class ClbData
	{
		/// <summary>
		/// Состояние процесса
		/// </summary>
		public enum Status { Start, Running, End }

		/// <summary>
		/// Состояние процесса
		/// </summary>
		public Status status;
		public object userData;     // данные, передаваемые для вызова
		public string text;					// текст в статус-строке
		public long minValue, maxValue, currentValue;	// для прогресбаров
	}


	/// <summary>
	/// Класс для автоматического вызова функции обратного вызова для отображения процесса выполнения.
	/// </summary>
	public class AutoCallback : ClbData, System.IDisposable
	{
		Func<ClbData, bool> clbFun;
		long linesPerTime;

		// Через сколько тактов вызывается callback-функция : нечего делать, если 0
		public long LinesPerTime { get { return linesPerTime; } }
		public bool IsCallable { get { return linesPerTime != 0; } }

		public void SetLinesPerTime (long linesPerTime)
		{
			this.linesPerTime = linesPerTime;
		}

		public AutoCallback ()
		{
			status = ClbData.Status.Start;
		}

		public AutoCallback (long width, long height, Func<ClbData, bool> clbFun, object userData, string text = "Loading…")
		{
			this.clbFun = clbFun;
			this.userData = userData;
			this.text = text;
			linesPerTime = (clbFun != null) ? GetLinesPerTime (width, height) : 0;
			if (linesPerTime != 0) {
				minValue = 0;
				// Progress is counted in rows, so the maximum is the height.
				maxValue = height;
				currentValue = 0;
				status = Status.Start;
				// Start callback runs only when callbacks are enabled; its result is ignored.
				clbFun (this);    // startClb
			}
		}

		public AutoCallback (Func<ClbData, bool> clbFun, object userData, long total, long perTime, string text = "Loading…")
		{
			Set (clbFun, userData, total, perTime, text);
		}

		public void Set (Func<ClbData, bool> clbFun, object userData, long total, long perTime, string text = "Loading…")
		{
			this.clbFun = clbFun;
			this.userData = userData;
			this.text = text;
			// perTime is used as given; zero disables every callback.
			linesPerTime = (clbFun != null) ? perTime : 0;
			if (linesPerTime != 0) {
				minValue = 0;
				maxValue = total;
				currentValue = 0;
				status = Status.Start;
				clbFun (this);    // startClb
			}
		}

		// реализация интерфейса IDisposable
		public void Dispose ()
		{
			Close ();
		}

		// conventional way to close  
		public void Close ()
		{
			if (linesPerTime != 0) {
				status = ClbData.Status.End;
				// Zeroed before the end callback so a second Close or Dispose does nothing and
				// Callback stops firing.
				linesPerTime = 0;
				clbFun (this); // finishClb
			}
		}

		// Вызвать обратный вызов, если номер строки кратен linesPerTime.
		// Если обратный вызов не нужен (linesPerTime == 0) - ничего не делать
		// Если нужен - вызывать каждые linesPerTime
		// Возвращает, нужно ли продолжать дальше обработку ?
		public bool Callback (long cur)
		{
			// Fires at cur = 0, N, 2N...; currentValue is cur + 1, so the first call reports 1.
			if (IsCallable && cur % linesPerTime == 0) {
				currentValue = cur + 1;
				status = ClbData.Status.Running;
				// A false return from the callback asks the caller to stop processing.
				if (!clbFun (this))
					return false;
			}
			return true;
		}

		// вычисление предполагаемого количества тактов в обратном вызове для n - пиксельного изображения
		// Зависимость подобрана опытным путём.
		static long GetCallbackFreq (long volumeInPixels)
		{
			if (volumeInPixels < 360000) return 0;
			// 1000 x 1000 = 1,000,000 px: 0.009 * sqrt(640,000) = 7.2, so 7; linesPerTime =
			// 1,000,000 / 7 / 1000 = 142. Results below 2 turn callbacks off.
			var freq = (long) (0.009 * Math.Sqrt (volumeInPixels - 360000));
			return (freq < 2) ? 0 : freq;
		}

		// callback будет вызываться каждые N строк при width*height > 360000, где N = linesPerTime иначе никогда
		public static long GetLinesPerTime (long width, long height)
		{
			var volumeInPixels = width * height;
			var callbackFreq = GetCallbackFreq (volumeInPixels);
			// Zero width is checked to avoid dividing by zero.
			return (callbackFreq == 0 || width == 0) ? 0 : volumeInPixels / callbackFreq / width;
		}
	}
}
