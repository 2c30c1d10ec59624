using System.IO;
using TaskProcessor.Communicator;
using Utils;
using Xunit;
using static TaskLauncher.Tests.ConvertVerbTests;

namespace TaskLauncher.Tests
{
	/// <summary>The printer is the CUPS queue that .ci/run adds (cups-pdf, see README); the jobs print to file too ([PrintToFile] Enabled, Folder).</summary>
	public class PrintVerbTests
	{
		internal const string Queue = "Office";

		static IniFile PrintQuery(string verb, string dir, params string[] files)
		{
			var q = new IniFile();
			q.SetString("Query", "Verb", verb);
			q.SetString("Query", "PrinterName", Queue);
			q.SetBool("PrintToFile", "Enabled", true);
			q.SetString("PrintToFile", "Folder", Path.Combine(dir, "printed"));
			// Filepath is set only for a single file; FileListItems and the F_n sections are
			// always written.
			if (files.Length == 1)
				q.SetString("Query", "Filepath", files[0]);
			q.SetInt("Query", "FileListItems", files.Length);
			for (int i = 0; i < files.Length; i++)
				q.SetString("F_" + i, "Path", files[i]);
			return q;
		}

		/// <summary>No printer named: the chain is chosen, then no printer.</summary>
		[Fact]
		public void PrintFile_WithoutPrinterName()
		{
			var d = TLHost.TempDir("prn1");
			var q = PrintQuery("PrintFile", d, Png(d));
			q.RemoveEntry("Query", "PrinterName");
			// The console is shared across tests; clearing it keeps only this job's log for the
			// check below.
			TLHost.Start().Text.Clear();
			Assert.Equal((int)RC.InvalidPrinterName, TLHost.Job(q.ToString()).GetInt("Result", "Retcode"));
			// The helper chain is chosen and logged before the missing printer name fails the job.
			Assert.Contains("Helpers chain: \"Can2\"", TLHost.Start().Text.ToString());
		}

		[Fact]
		public void PrintFile_ToPrinterQueue()
		{
			var d = TLHost.TempDir("prn4");
			var r = Run(PrintQuery("PrintFile", d, Pdf(d, 3)));
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.Equal(1, r.GetInt("Result", "PrintedFiles"));
			// The page count must equal the 3 passed to Pdf.
			Assert.Equal(3, r.GetInt("F_0", "Pages"));
			Assert.True(File.Exists(Path.Combine(d, "printed", "doc.prn")));
		}

		[Fact]
		public void PrintFileList_ToFile()
		{
			var d = TLHost.TempDir("prn2");
			var r = Run(PrintQuery("PrintFileList", d, Png(d, "a.png"), Png(d, "b.png")));
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(d, "printed")));
		}

		[Fact]
		public void PrintFileListAsCollage_ToFile()
		{
			var d = TLHost.TempDir("prn3");
			var r = Run(PrintQuery("PrintFileListAsCollage", d, Png(d, "a.png"), Png(d, "b.png")));
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(d, "printed")));
		}
	}
}

namespace TaskLauncher.Tests
{
	/// <summary>The client (TaskInvoker/Printer) as it builds a job: the INI is caught before it is sent and run here.</summary>
	internal class ClientCapture : Printer
	{
		internal class Sent : System.Exception { }
		public IniFile Ini;
		/// <summary>
		/// The base fills the settings first, so the copy holds the complete job; throwing Sent
		/// stops the client before it sends.
		/// </summary>
		protected override void OnFillLoadingSettings(IniFile ini) { base.OnFillLoadingSettings(ini); Ini = ini.Clone(null); throw new Sent(); }

		internal static IniFile Build(System.Action<ClientCapture> call, out ClientCapture c)
		{
			c = new ClientCapture();
			// Only Sent is caught; any other exception fails the test. If the call never reaches
			// the override, Ini stays null.
			try { call(c); } catch (Sent) { }
			return c.Ini;
		}
	}

	public class ClientJobTests
	{
		[Fact]
		public void TaskInvoker_ConvertFile()
		{
			var d = TLHost.TempDir("cli1");
			var ini = ClientCapture.Build(c => c.ConvertFile(new FileSource(Png(d), null, -1), d, FileType.Pdf, out _), out _);
			var r = Run(ini);
			Assert.Equal(0, r.GetInt("Result", "Retcode"));
			Assert.True(File.Exists(Path.Combine(d, "a.pdf")));
		}

		[Fact]
		public void Printer_PrintFileList()
		{
			var d = TLHost.TempDir("cli2");
			var list = new IniFile();
			list.SetInt("Query", "FileListItems", 1);
			list.SetString("F_0", "Path", Png(d));
			list.SetString("F_0", "SrcFilename", "a.png");	// as SinglePrintJob writes it
			list.SetBool("PrintToFile", "Enabled", true);
			list.SetString("PrintToFile", "Folder", d);
			var ini = ClientCapture.Build(c => { c.ps.PrinterName = PrintVerbTests.Queue; c.PrintFileList(list, null, null); }, out _);
			var r = Run(ini);
			Assert.Equal(Path.Combine(d, "a.png"), r.GetString("Result", "F_0"));
			// Field 1 of the F_0 entry holds the file type.
			Assert.Equal((int)FileType.Png, r.GetInt("Result", "F_0", 0, 1));
			Assert.Equal(1, r.GetInt("Result", "F_0", 0, 2));	// pages printed
		}
	}
}
