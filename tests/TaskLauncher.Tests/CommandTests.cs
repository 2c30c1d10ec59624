using Xunit;

namespace TaskLauncher.Tests
{
	public class CommandTests
	{
		[Fact]
		public void HelpListsCommands()
		{
			var text = TLHost.Cmd("help");
			Assert.Contains("run <script path>", text);
			Assert.Contains("itestconf", text);
		}

		[Fact]
		public void IllegalCommandWarns()
		{
			Assert.Contains("Illegal: nosuchcmd", TLHost.Cmd("nosuchcmd"));
		}
	}
}
