using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Utils.Tests
{
	public class CmdLineTests
	{
		[Fact]
		public void SplitsAndParsesCommandLine()
		{
			// An escaped \" becomes a literal quote, and "" gives an empty argument.
			var args = CmdLineWrapper.ReadArgs("-in \"C:\\My Docs\\a.pdf\" /Out x.pdf -pages 1-3 \"\" -q \\\"quoted\\\"");
			Assert.Equal(new[] { "-in", "C:\\My Docs\\a.pdf", "/Out", "x.pdf", "-pages", "1-3", "", "-q", "\"quoted\"" }, args);
			var cmd = new CmdLineWrapper();
			Assert.Equal(RC.Ok, cmd.Parse(args));
			// Switch names ignore case, and '/' and '-' both start a switch.
			Assert.Equal("x.pdf", cmd.GetParams("out", 0, null));
			// "-pages" takes both "1-3" and the empty argument, so the count is 2.
			Assert.Equal(2, cmd.GetParamsCount("PAGES"));
			// An index past the parameters returns the default.
			Assert.Equal("def", cmd.GetParams("in", 1, "def"));
			Assert.Equal(RC.Ok, cmd.DeleteSwitch("q"));
			Assert.False(cmd.HasSwitch("q"));
			Assert.Equal(RC.ItemNotFound, cmd.DeleteSwitchParam("in", "none"));
			// A first argument that is not a switch gives InvalidParameter.
			Assert.Equal(RC.InvalidParameter, new CmdLineWrapper().Parse(new[] { "bare", "-x" }));
		}

		class PrintOp : Scriptable
		{
			public override string Name { get; protected set; } = "Print";
			public PrintOp()
			{
				AddBool("duplex", false, "two-sided");
				AddInt("copies", 1, "copies");
				AddStrings("file", "files");
				AddFloat("scale", 1m, "scale");
			}
		}

		[Fact]
		public void ScriptItemFillsOperationParams()
		{
			var op = new PrintOp();
			var warn = new StringBuilder();
			// "print" must match Name regardless of case; "scale:1,5" uses a comma decimal (1.5);
			// "bogus" only adds a warning.
			var item = new ScriptItem { name = "op", @params = new List<string> { "print", "duplex:yes", "Copies:3", "file:a.pdf", "file:\"b c.pdf\"", "scale:1,5", "bogus" } };
			Assert.True(op.FromScriptItem(item, true, warn));
			Assert.True(op.GetBool("duplex"));
			Assert.Equal(3, op.GetInt("copies"));
			Assert.Equal(new List<string> { "a.pdf", "b c.pdf" }, op.GetStrings("file"));
			Assert.Equal(1.5m, op.GetFloat("scale"));
			Assert.Contains("\"bogus\"", warn.ToString());
			// A first parameter that does not match Name makes the item be refused.
			Assert.False(new PrintOp().FromScriptItem(new ScriptItem { name = "op", @params = new List<string> { "scan" } }));
		}

		[Fact]
		public void ReadsNamedArgsFromFileName()
		{
			var h = new ArgsFromFileNameHelper();
			// Pairs are name=value separated by '-', and a value may be in single quotes.
			Assert.True(h.TryGetFromFilepath("/in/report-copies=3-Printer='HP Laser'-x.pdf"));
			Assert.True(h.TryGetNameValue("printer", out var printer));
			Assert.Equal("HP Laser", printer);
			Assert.True(h.TryGetNameValue("copies", out var copies));
			Assert.Equal("3", copies);
			Assert.False(h.TryGetFromFilepath("/in/plain.pdf"));
		}
	}
}
