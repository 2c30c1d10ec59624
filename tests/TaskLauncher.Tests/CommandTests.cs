using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	public class CommandTests
	{
		/// <summary>A job file converting a small text file to PDF into dir/out.</summary>
		static string ConvertJob(string dir)
		{
			// The job converts dir/a.txt to PDF in dir/out. OutFormat is given by name here, while
			// ConvertVerbTests writes the FileType number.
			File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
			var ini = new IniFile();
			ini.SetString("Query", "Verb", "ConvertFile");
			ini.SetString("Query", "Filepath", Path.Combine(dir, "a.txt"));
			ini.SetString("Query", "OutFolder", Path.Combine(dir, "out"));
			ini.SetString("Query", "OutFormat", "pdf");
			var job = Path.Combine(dir, "job.ini");
			ini.SaveToFile(job);
			return job;
		}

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

		[Fact]
		public void ClsClearsConsole()
		{
			var con = TLHost.Start();
			con.Print("old text");
			TLHost.Core.RunCmd("cls");
			Assert.Equal("", con.Text.ToString());
		}

		[Fact]
		public void RunRepeatsJobFile()
		{
			var d = TLHost.TempDir("cmd-run");
			// The trailing 2 runs the job file twice. The second output must not replace the
			// first, so the pattern a*.pdf counts whatever name it gets next to a.pdf.
			var text = TLHost.Cmd($"run \"{ConvertJob(d)}\" 2");
			Assert.Contains("Run script 2 of 2", text);
			Assert.DoesNotContain("RunScript-rc", text);
			Assert.Equal(2, Directory.GetFiles(Path.Combine(d, "out"), "a*.pdf").Length);
		}

		[Fact]
		public void RunMissingFileReportsReadError()
		{
			Assert.Contains("Read error: /nonexistent/job.ini", TLHost.Cmd("run /nonexistent/job.ini"));
		}

		[Theory]
		[InlineData("show-cnv-helpers pdf tiff", "SetHelper_Pdf_Tiff=\"")]
		[InlineData("show-cnv-helpers-for-format tiff", "Pdf -> Tiff; Helpers=")]
		[InlineData("show-cnv-chains-for-format tiff pdf", "Pdf -> Tiff; Cnv-Chain(s)={ (")]
		[InlineData("show-cnv-chains-for-format tiff", "SetHelper_Png_Tiff=\"")]
		[InlineData("show-prn-helpers-for-format pdf", "Pdf: Helpers=Can2")]
		[InlineData("show-prn-helpers-for-format all", "Xps: Helpers=Can2")]
		[InlineData("show-getinfo-helpers-for-format pdf", "\tPdf: Helpers=PdfSharp / MuPdf / ProcessLauncher / ExtractPDFMetaData / BEX_HELPER_ID_wasPdfRender\n")]
		[InlineData("show-getinfo-helpers-for-format all", "\tDocX: Helpers=MSOffice")]
		public void ShowHelpersForFormat(string cmd, string expected)
		{
			var text = TLHost.Cmd(cmd);
			Assert.Contains(expected, text);
			// Only "format: Unknown" is tolerated. Any other "Unknown" in the listing fails the
			// test.
			Assert.DoesNotContain("Unknown", text.Replace("format: Unknown", ""));
		}

		[Theory]
		[InlineData("show-cnv-helpers xyz pdf", "Unknown file type \"xyz\"")]
		[InlineData("show-cnv-helpers pdf xyz", "Unknown file type \"xyz\"")]
		[InlineData("show-cnv-helpers-for-format xyz", "Unknown file type!")]
		[InlineData("show-cnv-chains-for-format xyz", "Unknown file type!")]
		[InlineData("show-prn-helpers-for-format xyz", "Unknown file type!")]
		[InlineData("show-getinfo-helpers-for-format xyz", "Unknown file type!")]
		public void ShowHelpersForUnknownFormatFails(string cmd, string expected)
		{
			Assert.Contains(expected, TLHost.Cmd(cmd));
		}

		[Fact]
		public void HelpersListShowsProcedures()
		{
			// Single fails if no line, or more than one line, starts with the quoted name.
			var line = TLHost.Cmd("hl").Split('\n').Single(x => x.StartsWith("\"Merge_FreeImage\""));
			Assert.Equal("\"Merge_FreeImage\"\t procConvertFile procCombineFileList", line);	// each procedure once
		}

		[Theory]
		[InlineData("helperAsposeSlidesConverter", "dh helperAsposeSlidesConverter: Helper disabled")]
		[InlineData("NoSuchHelper", "Helper not found")]
		public void DisableHelper(string name, string expected)
		{
			Assert.Contains(expected, TLHost.Cmd("dh " + name));
			// For either name, the pptx-to-PDF listing must not mention it afterwards.
			Assert.DoesNotContain(name, TLHost.Cmd("show-cnv-helpers pptx pdf"));
		}

		[Theory]
		[InlineData("dbg-stop 0", "DbgStop=False")]
		[InlineData("dbg-callback x", "Invalid param: x")]
		[InlineData("dbg-dump-script x", "Invalid param: x")]
		[InlineData("dbg-stop x", "Invalid param: x")]
		public void DbgSwitches(string cmd, string expected)
		{
			Assert.Contains(expected, TLHost.Cmd(cmd));
		}

		[Fact]
		public void DbgCallbackPrintsJobStages()
		{
			var job = ConvertJob(TLHost.TempDir("cmd-dbgcb"));
			Assert.Contains("dbgCallback=True", TLHost.Cmd("dbg-callback 1"));
			var text = TLHost.Cmd($"run \"{job}\"");
			// The callback is switched off before the asserts, so a failed assert does not leave
			// it on for later commands.
			TLHost.Cmd("dbg-callback 0");
			Assert.Contains(", grains=1 [procConvertFile: 1]\n", text);
			Assert.Contains("grain=1: procConvertFile, progressIsValid=True; unit=1 of 1\n", text);
		}

		[Fact]
		public void DbgDumpScriptWritesJobToTemp()
		{
			var job = File.ReadAllText(ConvertJob(TLHost.TempDir("cmd-dump")));
			// Dumps already in the temp folder are listed first. Single then needs exactly one new
			// script-*.tscript, the one from this job.
			var before = Directory.GetFiles(Path.GetTempPath(), "script-*.tscript");
			Assert.Contains("dbgDumpScript=True", TLHost.Cmd("dbg-dump-script 1"));
			TLHost.Job(job);
			TLHost.Cmd("dbg-dump-script 0");
			var dumped = Directory.GetFiles(Path.GetTempPath(), "script-*.tscript").Except(before).Single();
			Assert.Equal(job, File.ReadAllText(dumped));
			// The dump is deleted so that repeated runs do not fill the temp folder.
			File.Delete(dumped);
		}

		[Fact]
		public void SinfoPrintsCadFontFolders()
		{
			Assert.Contains("===Info===\nCAD_FontsFolders is null\n", TLHost.Cmd("sinfo"));
		}

		[Fact]
		public void WhoIsLockingNamesThisProcess()
		{
			var path = Path.Combine(TLHost.TempDir("cmd-lock"), "locked.txt");
			using (File.Create(path)) {
				// The handle from File.Create stays open until the using block ends, so this
				// process is the one locking the file.
				var text = TLHost.Cmd($"who-is-locking \"{path}\"");
				Assert.Contains("1 locking process(es) found", text);
				Assert.Contains("\t" + Process.GetCurrentProcess().ProcessName + "\n", text);
			}
		}

		[Theory]
		[InlineData(true, "Locking process(es) not found")]
		[InlineData(false, "The specified path does not exist")]
		public void WhoIsLockingNone(bool exists, string expected)
		{
			var path = Path.Combine(TLHost.TempDir("cmd-nolock"), "free.txt");
			// WriteAllText closes the file again, so an existing file has no locker.
			if (exists)
				File.WriteAllText(path, "x");
			Assert.Contains(expected, TLHost.Cmd($"who-is-locking \"{path}\""));
		}

		[Fact]
		public void ForceLoadAsmLoadsReferences()
		{
			var text = TLHost.Cmd("force-load-asm");
			var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToList();
			var wpf = new[] { "PresentationCore", "PresentationFramework" };	// Mono has no WPF
			// Every assembly that TLCore's assembly references must be loaded afterwards, apart
			// from the two WPF ones. The PresentationCore failure is reported and does not stop
			// the rest from loading.
			Assert.Empty(typeof(TLCore).Assembly.GetReferencedAssemblies().Select(a => a.Name).Except(loaded).Except(wpf));
			Assert.Contains("Could not load the file 'PresentationCore'", text);
		}

		[Fact]
		public void TestTellsBuildOptimization()
		{
			// This passes only against a Release build.
			Assert.Contains("Release build\nЭта сборка оптимизирована: ", TLHost.Cmd("test"));
		}

		[Fact]
		public void ItestconfSetsFolders()
		{
			// The single quotes around each folder are not kept in the printed paths. Run without
			// arguments, itestconf prints the folders set before.
			Assert.Contains("set itest config: Out folder: \"/tmp/o\", Sample folder: \"/tmp/s\"", TLHost.Cmd("itestconf '/tmp/o' '/tmp/s'"));
			Assert.Contains("itestconf: Out folder: \"/tmp/o\"", TLHost.Cmd("itestconf"));
		}

		/// <summary>The first job with [LoadingSettings] stops at ole32: AppsInfo asks CLSIDFromProgID for the eDrawings CLSID (TLHost.Start).</summary>
		[Fact]
		public void LoadingSettingsStopAtOle32()
		{
			TLHost.Start();
			Assert.IsType<DllNotFoundException>(TLHost.LoadingSettingsStop);
			Assert.Contains("ole32", TLHost.LoadingSettingsStop.Message);
			Assert.Contains("TLCore.SetLoadingSettings", TLHost.LoadingSettingsStop.StackTrace);
		}

		/// <summary>itest stops at ole32 too, in its log's setup (DbgLog.Setup), and leaves the console callback off.</summary>
		[Fact]
		public void ItestStopsAtOle32()
		{
			var flag = typeof(TLCore).GetField("disableConsoleCallback", BindingFlags.NonPublic | BindingFlags.Instance);
			try {
				var ex = Assert.Throws<DllNotFoundException>(() => TLHost.Cmd("itest"));
				Assert.Contains("ole32", ex.Message);
				Assert.Contains("DbgLog.Setup", ex.StackTrace);
			} finally {
				// itest throws with disableConsoleCallback still set. The finally clears it on the
				// shared TLHost.Core whether or not the asserts pass.
				flag.SetValue(TLHost.Core, false);
			}
		}
	}
}
