/*
 * Delivers bug reports in one of two ways. PostToHTTP zips a single log file in memory and
 * base64-encodes it as MIME attachment text. It then posts that text with other fields as a
 * hand-built multipart/form-data body. SendBugReport zips the given files into a temporary folder
 * and writes the DataExchange fields, plus a query verb, into an INI file. It runs fctools.exe on
 * that INI, waits for it to exit, and reads the outcome back from the same INI.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using SharpCompress.Archives;

namespace Utils
{
	#region ZenbeZoReport
	public static class ZenbeZoReport
	{
		#region DataExchange
		/// <summary>
		/// Carries the report fields; GetFromIni and SaveToIni use the same seven key names, so a
		/// section written by one is read back intact by the other.
		/// </summary>
		public class DataExchange
		{
			#region Fields
			public string	subject;
			public string	message;
			public string	userEmail;
			public string	userName;
			public string	zipFilePath;
			public string	appVersion;
			public string	appBuild;
			#endregion /* Fields */
			#region Static Methods
			/// <summary>
			/// Reads fields from the INI-file.
			/// </summary>
			/// <param name="ini">The INI-file instance.</param>
			/// <param name="section">The INI-file section.</param>
			/// <returns>Returns DataExchange object.</returns>
			public static DataExchange FromIni(IniFile ini, string section)
			{
				DataExchange data = new DataExchange();

				// Missing keys come back as empty strings, never null.
				data.GetFromIni(ini, section);

				return data;
			}
			#endregion /* Static Methods */
			#region Methods
			/// <summary>
			/// Reads fields from the INI-file.
			/// </summary>
			/// <param name="ini">The INI-file instance.</param>
			/// <param name="section">The INI-file section.</param>
			public void GetFromIni(IniFile ini, string section)
			{
				this.subject		= ini.GetString	(section, "subject",		"");
				this.message		= ini.GetString	(section, "message",		"");
				this.userEmail		= ini.GetString	(section, "userEmail",		"");
				this.userName		= ini.GetString	(section, "userName",		"");
				this.zipFilePath	= ini.GetString	(section, "zipFilePath",	"");
				this.appVersion		= ini.GetString	(section, "appVersion",		"");
				this.appBuild		= ini.GetString	(section, "appBuild",		"");
			}
			/// <summary>
			/// Writes field to the INI-file.
			/// <param name="ini">The INI-file instance.</param>
			/// <param name="section">The INI-file section.</param>
			/// </summary>
			public void SaveToIni(IniFile ini, string section)
			{
				ini.SetString(section, "subject",		this.subject	);
				ini.SetString(section, "message",		this.message	);
				ini.SetString(section, "userEmail",		this.userEmail	);
				ini.SetString(section, "userName",		this.userName	);
				ini.SetString(section, "zipFilePath",	this.zipFilePath);
				ini.SetString(section, "appVersion",	this.appVersion	);
				ini.SetString(section, "appBuild",		this.appBuild	);
			}
			#endregion	/* Methods */
		}
		#endregion /* DataExchange */
		#region Private Methods
		/// <summary>
		/// Appends one form part; the boundary text must match the one declared in the Content-Type
		/// header, and each field name is wrapped as frmparam[varname].
		/// </summary>
		private static void AddPair(ref string str, string varname, string varval)
		{
			str += "--AaB03x\r\n" + "Content-Disposition: form-data; name=\"frmparam[" +
				varname + "]\"" + "\r\n\r\n" + varval + "\r\n";
		}
		#endregion /* Private Methods */
		#region Public Methods
		public static RC PostToHTTP(string logFilepath, string url, string ReportName, int versionMajor, int versionMinor)
		{
			string attachment = "";

			// The attachment is filled only on success, so a zip failure returns before any
			// network traffic.
			RC rc = GetBugReport(logFilepath, ref attachment);

			if (rc != RC.Ok) return rc;

			try
			{
				using (WebClient wc = new WebClient())
				{
					wc.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=AaB03x";
					
					String data = "";
					
					AddPair(ref data, "Name", "Jonh Due");
					AddPair(ref data, "Email", "reporter@mail.example");
					
					DateTime now = DateTime.Now;
					
					// Each date and time part is zero-padded, so the subject is the bracketed name
					// followed by a fourteen-digit stamp in year, month, day, hour, minute, second
					// order.
					string subject = String.Format("[{0}] {1:0000}{2:00}{3:00}{4:00}{5:00}{6:00}",
						ReportName, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
					
					AddPair(ref data, "Subject", subject);
					AddPair(ref data, "Message", attachment ?? "");
					AddPair(ref data, "Version", String.Format("{0}.{1}", versionMajor, versionMinor));
					AddPair(ref data, "OS", OSVersionInfo.Name ?? "");
					AddPair(ref data, "bit", Environment.Is64BitOperatingSystem ? "64" : "32");
					AddPair(ref data, "Category", "general");
					// The boundary followed by a trailing "--" closes the multipart body.
					data += "--AaB03x--\r\n";

					// ASCII encoding turns any non-ASCII character in a field into '?'; the base64
					// attachment itself is pure ASCII.
					byte[] result = wc.UploadData(url, "POST", Encoding.ASCII.GetBytes(data));
					// An empty response counts as failure; this and any network exception end up
					// as RC.InetError.
					if (result.Length == 0)
						throw new Exception("null");
				}
			}
			catch
			{
				return RC.InetError;
			}

			return RC.Ok;
		}
		/// <summary>
		/// Builds the zip entirely in memory, with one entry named after the log file's name.
		/// </summary>
		private static RC GetBugReport(string logFilepath, ref string result)
		{
			try
			{
				byte[] zip = null;

				using (var zipFile = SharpCompress.Archives.Zip.ZipArchive.Create())
				{
					zipFile.AddEntry(LongPath.GetFileName(logFilepath), new FileInfo(logFilepath));
					
					using (var memoryStream = new MemoryStream())
					{
						zipFile.SaveTo(memoryStream);

						if (memoryStream.Length > 0)
						{
							zip = new byte[memoryStream.Length];
							
							// SaveTo leaves the stream at its end, so it is rewound before copying
							// into the array.
							memoryStream.Position = 0;

							memoryStream.Read(zip, 0, (int)memoryStream.Length);
						}
					}
				}

				if (zip == null)
					return RC.Error;
							
				// With InsertLineBreaks, the base64 text is split into 76-character lines after
				// the MIME header block.
				result = "MIME-Version: 1.0\r\nContent-Type: application/octet-stream; name=\"Bug_Report.zip\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"Bug_Report.zip\"" + "\r\n\r\n" + Convert.ToBase64String(zip, Base64FormattingOptions.InsertLineBreaks);
			}
			catch
			{
				return RC.Error;
			}

			return RC.Ok;
		}
		/// <summary>
		/// Sends a bug report through the fctools utility.
		/// </summary>
		/// <param name="log">The error log of the current application.</param>
		/// <param name="tempFolderPath">The temporary folder for temporary files used.</param>
		/// <param name="files">The list of files for send to the server.</param>
		/// <param name="data">The data exchange structure.</param>
		/// <returns>Returns the remote server response code. RC.Ok if successfull, or other RC code as errot.</returns>
		public static RC SendBugReport(XmlLogger log, string tempFolderPath, string[] files,
			DataExchange data)
		{
			// Returns true without creating a zip when files is null or empty, leaving
			// data.zipFilePath as the caller set it.
			bool TryMakeZipFromLog()
			{
				try
				{
					if (files.IsNullOrEmpty())
						return true;

					using (var zipFile = SharpCompress.Archives.Zip.ZipArchive.Create())
					{
						foreach (var file in files)
							zipFile.AddEntry(LongPath.GetFileName(file), new FileInfo(file));
						
						// The archive always goes to log.zip in the temp folder, and
						// FileMode.Create overwrites any earlier copy.
						data.zipFilePath = LongPath.Combine(tempFolderPath, "log.zip");

						using (FileStream file = new FileStream(data.zipFilePath,
							   FileMode.Create, FileAccess.Write, FileShare.None))
						{
							zipFile.SaveTo(file);
						}
					}

					return true;
				}
				catch (Exception exc)
				{
					 log.Error(exc.ToString());
				}

				return false;
			}

			var  fctoolsExeFilePath = LongPath.Combine(AppContext.BaseDirectory, "fctools.exe");
			var     iniExchangeFile = LongPath.Combine(tempFolderPath, "reportData.ini");

			System.Diagnostics.Process fctools = null;

			RC rc = RC.UndefinedError;

			try
			{
				if (TryMakeZipFromLog() == false)
					return RC.FileIOError;

				// Make 'iniExchangeFile' file
				var ini = new IniFile();				
				
				// Write Query
				ini.SetString("Query", "Verb", "SendZenbezoReport");
				// The INI holds two sections: Query with the verb and General with the
				// DataExchange fields.
				data.SaveToIni(ini, "General");

				ini.SaveToFile(iniExchangeFile);

				// Run 'fctools.exe' and wait for exit
				fctools = System.Diagnostics.Process.Start(new System.Diagnostics
					.ProcessStartInfo(fctoolsExeFilePath, "\""+iniExchangeFile+"\"")
				{
					WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
				});

				// Blocks with no timeout until the helper exits.
				fctools.WaitForExit();

				// The exit code is read as an RC value; NoErr_NothingToDo short-circuits to Ok
				// without reading any reply.
				rc = (RC)fctools.ExitCode;

				if (rc == RC.NoErr_NothingToDo)
					return RC.Ok;

				// Read result
				ini.Clear();
				
				// The helper is expected to write its reply into the same INI file, so failing to
				// reload it becomes RC.InternalError.
				if (!ini.LoadFromFile(iniExchangeFile))				
					rc = RC.InternalError;

				// Only when the exit code was Ok does the Retcode key decide the result; a missing
				// key yields the fallback constant cast to RC.
				if (rc == RC.Ok)
					rc = (RC)ini.GetInt("Result", "Retcode", 1430614642);
				else
				{
					// Otherwise the exit code stays the result and the helper's error text is
					// logged.
					var errorDetails = ini.GetString("Result", "ErrorDetails", "");
					log.Error(errorDetails);
				}

				// ResultText is logged whenever present, whatever the return code.
				var resultText = ini.GetString("Result", "ResultText", null);
				
				if (resultText != null)
					log.Details(resultText);
			}
			catch (Exception exc)
			{
				log.Error(exc.ToString());
				// Any exception, including a failure to start the helper, is reported as
				// RC.ShellExecError.
				return RC.ShellExecError;
			}
			finally
			{
				// Runs on every path, including the early returns, so the exchange INI and the
				// file named in zipFilePath are deleted each time.
				fctools?.Dispose();
				
				// Delete temporary files
				iniExchangeFile.DeleteFile();
				data.zipFilePath.DeleteFile();
			}

			return rc;
		}
		#endregion /* Public Methods */
	}
	#endregion /* ZenbeZoReport */
}
