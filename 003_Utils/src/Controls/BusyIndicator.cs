using System.Windows.Controls;

namespace Utils.Controls
{
	// Shown while a long operation (a test send, a preview) runs.
	public class BusyIndicator : ProgressBar
	{
		public BusyIndicator()
		{
			// Indeterminate mode shows only that work is running, not how far it has got.
			IsIndeterminate = true;
			Width = 100;
			Height = 12;
		}
	}
}
