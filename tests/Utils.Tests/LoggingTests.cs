using System.IO;
using System.Text;
using Xunit;

namespace Utils.Tests
{
	public class LoggingTests
	{
		[Fact]
		public void XmlLogWritesNestedRecordsByVerbosity()
		{
			var path = Path.Combine(Path.GetTempPath(), "xlog-" + System.Guid.NewGuid().ToString("N"), "job.fclog");
			// At Regular verbosity Trace is dropped.
			var log = new XmlLogger { Loc = FileLogger.Location.customFileLocation, VerbosityLevel = IXLogger.Verbosity.Regular };
			Assert.True(log.Open(path, out var err, out _), err);
			log.Info("a & b");
			log.Trace("hidden trace");
			// Output goes into the "job" record until RestoreOutput puts back the target that
			// RedirectOutputTo returned.
			var job = log.RedirectOutputTo(log.NewRec("job", XmlLogger.Sign_Info));
			log.Error("inner error");
			log.RestoreOutput(job);

			var mem = IXLoggerExtension.CreateAndOpenMemoryLog();
			mem.Warning("from sublog");
			Assert.True(mem.CopyMemoryLogToLog(log, log.NewRec("sub", XmlLogger.Sign_Info)));
			log.Close();

			var text = File.ReadAllText(path, Encoding.UTF8);
			Assert.Contains("a &amp; b", text);
			Assert.DoesNotContain("hidden trace", text);
			var jobAt = text.IndexOf("job");
			// The inner error has to sit after "job" and before that record's closing </R>.
			Assert.True(jobAt > 0 && text.IndexOf("inner error") > jobAt && text.IndexOf("</R>", jobAt) > text.IndexOf("inner error"));
			Assert.True(text.IndexOf("from sublog") > text.IndexOf(">\nsub"));
			Directory.Delete(Path.GetDirectoryName(path), true);
		}
	}
}
