using System.Windows;

namespace TaskLauncher
{
	/// <summary>The WPF application of TaskLauncher.exe.</summary>
	public partial class TLApp : Application
	{
	}
}
