using System;
using System.Windows;

namespace Utils.Controls
{
	// Arguments of TimeSelectedChangedEventHandler: the time now selected.
	public class TimeSelectedChangedRoutedEventArgs : RoutedEventArgs
	{
		/// <summary>
		/// Set once by the constructor and read-only afterwards.
		/// </summary>
		public TimeSpan SelectedTime { get; }

		public TimeSelectedChangedRoutedEventArgs(RoutedEvent routedEvent, TimeSpan selectedTime) : base(routedEvent)
		{
			SelectedTime = selectedTime;
		}
	}
}
