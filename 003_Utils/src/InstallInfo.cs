/*
 * Stores per-install licensing data in an INI file next to the executable as one encrypted blob
 * made of a packed binary header followed by zero-terminated UTF-8 strings. Saving fills an
 * InstallInfoData header and lets subclasses adjust it through OnSave_InstallInfoData. When both
 * the new and the existing record are trial ones, it keeps the earlier install time and trial
 * length. It then serializes the header and strings, encrypts them and stores the blob under
 * General/InstallInfo. Loading reverses this: it decrypts, marshals the header, checks its
 * signature, confirms the appname bytes, and reads the remaining strings in the order they were
 * written.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Utils.Compression;

namespace Utils
{
	/// <summary>
	/// Pack = 1 keeps the marshalled header byte-exact with no padding, because its size, stored in
	/// sizeofThis, is the offset where the trailing strings start in the blob.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct InstallInfoData
	{
		public const string csign = "zenbeZo-inst-info";
		/// <summary>
		/// Init copies only this many bytes of csign into sign, and the marshalled array length
		/// must match SizeConst.
		/// </summary>
		const int csignSize = 16;

		/// <summary>
		/// Holds DateTime.ToBinary output, either written at save time or carried over from an
		/// earlier trial record.
		/// </summary>
		public ulong installTime;
		public uint sizeofThis;
		public AppType appType;
		public byte thisFileVersion;
		public byte appVersionMajor;
		public byte appVersionMinor;
		public byte activationMode;
		public byte settingsMode;
		public byte edition;
		public byte reserve1;
		public byte reserve2;
		public byte reserve3;
		public short trialPeriodDays;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = csignSize)]
		public byte[] sign;

		/// <summary>
		/// Each length counts the UTF-8 bytes plus the trailing zero, or is 0 when the string is
		/// absent, so readers decode length minus one bytes and then skip the full length.
		/// </summary>
		public uint appNameLen;
		public uint buildTimeLen;
		public uint regNameLen;
		public uint serialLen;
		public uint commentLen;
		public uint extraLen;

		/// <summary>
		/// Must be called before serializing, because it sets the header size and signature that
		/// loading later checks.
		/// </summary>
		public void Init()
		{
			sizeofThis = (uint)Marshal.SizeOf(typeof(InstallInfoData));
			thisFileVersion = 1;
			sign = new byte[csignSize];
			Array.Copy(Encoding.ASCII.GetBytes(csign), sign, csignSize);
		}

		public bool IsValid()
		{
			return Encoding.ASCII.GetBytes(csign).ByteArrayEquals(sign);
		}
	}


	public class InstallInfo
	{
		public InstallInfo(string appname, string regname, string filename)
		{
			this.appname = appname;
			this.regname = regname;
			this.filename = filename;

			// The encryption key is derived from appname, so a record written under one appname
			// cannot be decrypted under another.
			password = appname + "-crypt!"; //не менять этот пароль! - тогда все накроется тазиком
		}


		/// <summary>
		/// Compares only the UTF-8 bytes of str at index, not the terminating zero that follows
		/// them.
		/// </summary>
		bool Utf8InByteArray(string str, byte[] arr, int index)
		{
			byte[] temp = Encoding.UTF8.GetBytes(str);
			return temp.ByteArrayEquals(0, arr, index, temp.Length);
		}


		/// <summary>
		/// Holds the INI contents of the last load attempt; it is cleared at the start of each load
		/// so keys from an earlier file never linger.
		/// </summary>
		public readonly IniFile loadedIni = new IniFile();

		/// <summary>
		/// Wraps _LoadFromFile so that any exception becomes RC.UndefinedError, with the exception
		/// text appended to errorDetails.
		/// </summary>
		public RC LoadFromFile(ref InstallInfoData iinfo, out string errorDetails)
		{
			errorDetails = "";
			try
			{
				return _LoadFromFile(ref iinfo, ref errorDetails);
			}
			catch (Exception err) { errorDetails += err.ToString() + '\n'; }
			return RC.UndefinedError;
		}


		public RC _LoadFromFile(ref InstallInfoData iinfo, ref string errorDetails)
		{
			loadedIni.Clear();
			var path = GetPath();
			if (!loadedIni.LoadFromFile(path))
			{
				errorDetails += "Load \"" + path + "\" failed."; //file not loaded

				// Separates a missing file from one that exists but could not be parsed.
				if (!File.Exists(path))
					return RC.FileNotExists;

				return RC.FileLoadingFailed;
			}
					
			byte[] bts = loadedIni.GetBlobVal("General", "InstallInfo");
			if (bts == null || bts.Length == 0)
			{
				errorDetails += "InstallInfo is null.";
				return RC.BadData;
			}

			// Decrypts in place with the same appname-based key that Write_InstallInfoData_Blob
			// uses.
			var gamma = new GammaEncryption(password);
			gamma.Decrypt(bts);

			iinfo = Func.BytesToStruct<InstallInfoData>(bts);
			if (!iinfo.IsValid())
			{
				errorDetails += "BTS invalid.";
				return RC.BadData;
			}

			// The strings start right after the header; for example, with appname "App"
			// (appNameLen 4) the build time begins at sizeofThis + 4.
			int readIndex = (int)iinfo.sizeofThis;
			// A blob whose stored appname differs is rejected, which ties the record to this
			// application.
			if (!Utf8InByteArray(appname, bts, readIndex))
			{
				errorDetails += "Utf8 invalid.";
				return RC.BadData;
			}

			readIndex += (int)iinfo.appNameLen;

			// One byte less than the length is decoded to drop the terminator, and the strings
			// must be read in the exact order Write_InstallInfoData_Blob wrote them.
			if (iinfo.buildTimeLen > 0)
				buildTime = Encoding.UTF8.GetString(bts, readIndex, (int)iinfo.buildTimeLen - 1);
			else
				buildTime = "";

			readIndex += (int)iinfo.buildTimeLen;

			if (iinfo.regNameLen > 0)
				regname = Encoding.UTF8.GetString(bts, readIndex, (int)iinfo.regNameLen - 1);
			else
				regname = "";

			readIndex += (int)iinfo.regNameLen;

			if (iinfo.serialLen > 0)
				Serial = Encoding.UTF8.GetString(bts, readIndex, (int)iinfo.serialLen - 1);
			else
				Serial = "";

			readIndex += (int)iinfo.serialLen;

			if (iinfo.commentLen > 0)
				comment = Encoding.UTF8.GetString(bts, readIndex, (int)iinfo.commentLen - 1);
			else
				comment = "";

			readIndex += (int)iinfo.commentLen;

			if (iinfo.extraLen > 0)
				extra = Encoding.UTF8.GetString(bts, readIndex, (int)iinfo.extraLen - 1);
			else
				extra = "";

			return RC.Ok;
		}



		/// <summary>
		/// Writes nothing for null or empty strings, which matches the zero lengths _SaveToFile
		/// records for them.
		/// </summary>
		void U16StrPlusZero2Utf8MemStream(MemoryStream outs, string str)
		{
			if (!str.IsNullOrEmpty() && str != "")
			{
				var utf8 = Encoding.UTF8.GetBytes(str);
				outs.Write(utf8, 0, utf8.Length);
				outs.WriteByte(0);
			}
		}

		//-------------------------------------------------------------

		public RC SaveToFile()
		{
			// Any exception thrown while saving is swallowed and reported only as RC.Error.
			try
			{
				return _SaveToFile();
			}
			catch
			{ }

			return RC.Error;
		}


		private RC _SaveToFile()
		{
			InstallInfoData iinfo = new InstallInfoData();
			iinfo.Init();

			iinfo.appNameLen = (uint)Encoding.UTF8.GetByteCount(appname) + 1;
			iinfo.regNameLen = (uint)(regname.IsNullOrEmpty() ? 0 : Encoding.UTF8.GetByteCount(regname) + 1);
			iinfo.serialLen = (uint)(Serial.IsNullOrEmpty() ? 0 : Encoding.UTF8.GetByteCount(Serial) + 1);
			iinfo.commentLen = (uint)(comment.IsNullOrEmpty() ? 0 : Encoding.UTF8.GetByteCount(comment) + 1);
			iinfo.extraLen = (uint)(extra.IsNullOrEmpty() ? 0 : Encoding.UTF8.GetByteCount(extra) + 1);
			iinfo.installTime = (ulong)DateTime.Now.ToBinary();
		
			// buildTime is replaced with the current build time on every save, whatever value was
			// loaded earlier.
			buildTime = Func.GetBuildTimeAsString(null);
			iinfo.buildTimeLen = (uint)Encoding.UTF8.GetByteCount(buildTime) + 1;

			var ini = new IniFile();
			// The hook runs before the trial check so a subclass can set appType and
			// trialPeriodDays and add its own keys to ini, which is the object that gets saved.
			OnSave_InstallInfoData(ref iinfo, ini);

			string path = GetPath();

			//Если триал и файл уже был, то берем Время Инсталяции и пробный период оттуда.
			if (iinfo.appType == AppType.atTrial && File.Exists(path))
			{
				// A separate instance with the same appname and filename reads the existing record
				// with the same key and path, leaving this instance's fields untouched.
				var oldInstInfo = new InstallInfo(appname, "", filename);

				InstallInfoData oldiinfo = new InstallInfoData();
				string s;
				if (oldInstInfo.LoadFromFile(ref oldiinfo, out s) == RC.Ok)
				{
					if (oldiinfo.appType == AppType.atTrial) //если пробный файл был поврежден, то лучше начать работу с новым файлом
					{
						// Keeping the old install time and trial length means that saving again,
						// such as on reinstall, does not restart the trial.
						iinfo.installTime = oldiinfo.installTime;
						iinfo.trialPeriodDays = oldiinfo.trialPeriodDays;
					}
				}
			}

			// The blob is built only after the header is final, because it captures the header as
			// it stands at this point.
			Write_InstallInfoData_Blob(ref iinfo, ini);

			if (!ini.SaveToFile(path))
				return RC.WriteError;

			return RC.Ok;
		}


		protected void Write_InstallInfoData_Blob(ref InstallInfoData iinfoData, IniFile to)
		{
			using (MemoryStream mem = new MemoryStream())
			{
				mem.WriteInteropStruct(iinfoData);
				U16StrPlusZero2Utf8MemStream(mem, appname);
				U16StrPlusZero2Utf8MemStream(mem, buildTime);
				U16StrPlusZero2Utf8MemStream(mem, regname);
				U16StrPlusZero2Utf8MemStream(mem, Serial);
				U16StrPlusZero2Utf8MemStream(mem, comment);
				U16StrPlusZero2Utf8MemStream(mem, extra);

				var bts = mem.ToArray();
				var gamma = new GammaEncryption(password);
				gamma.Encrypt(bts);

				to.SetBlob("General", "InstallInfo", bts);
			}
		}


		/// <summary>
		/// Empty hook for subclasses to fill header fields and add extra INI entries before the
		/// blob is written.
		/// </summary>
		public virtual void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini)
		{ }


		readonly string filename;
		readonly string password;
		public string Serial { get; protected set; }

		readonly string appname;
		string buildTime;
		string regname;
		string comment;
		string extra;

		/// <summary>
		/// The file always sits in the application base directory.
		/// </summary>
		protected string GetPath()
		{
			return LongPath.Combine(AppContext.BaseDirectory, filename);
		}
	}
}
