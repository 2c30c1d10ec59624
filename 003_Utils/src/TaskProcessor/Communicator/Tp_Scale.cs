/*
 * Holds the settings objects that are loaded from and saved to a section of an IniFile: page
 * scaling, outgoing SMTP mail, incoming IMAP/POP3 mail with its filters and post-processing,
 * per-message post-process instructions, and FTP/SFTP transfer. Most classes follow one pattern:
 * Get reads each field and falls back to a default when the key is missing, Set writes the same
 * keys back, FromIni builds a fresh instance and calls Get, and Clone/Assign copy field by field.
 * Passwords, client secrets and key-file passwords go through the encrypted read and write calls.
 * The mail and FTP-style classes keep an SslMode that may be Auto, and ResolveAutoSsl turns Auto
 * into Explicit or Implicit from the port and server type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using static Utils.Measurement;

namespace TaskProcessor.Communicator
{
	#region Tp_Scale

	/// <summary>
	/// Scaling options for pages: target size, dpi, units, fit mode and alignment, resampling type,
	/// fill color and rasterization settings. def_units and def_fitMode are not read from or
	/// written to the ini; they only supply the fallbacks that Get uses, so they must be set before
	/// Get is called to have any effect.
	/// </summary>
	public class Tp_Scale : Tp_Base
	{
		// Default Fill color is white
		public const uint defaultFillColor = 0xFFFFFFFF;

		/// <summary>
		/// Fallback for Units in Get; on an instance built by FromIni it is the enum's zero value,
		/// because FromIni creates a fresh object before reading.
		/// </summary>
		public Unit def_units;
		public FitMode def_fitMode   = FitMode.None_or_Stretch;
		public string  pageRange     = "all";
		public decimal width;
		public decimal height;
		/// <summary>
		/// Get raises any value below 54 to 54, and Set writes at least 54, so the stored dpi never
		/// drops under that floor.
		/// </summary>
		public decimal dpi           = 96;
		public Unit    units;
		public FitMode fitMode       = FitMode.None_or_Stretch;
		public Position fitAlign;
		public bool    nozoom;
		public ScaleType scaleType   = ScaleType.Bilinear;
		public bool    considerPageOrientation = true;
		public uint    fillColor     = 0xFFFFFFFF; // White
		public int     rasterizationResolution = 300;
		public bool useAntialiasing = true;

		/// <summary>
		/// Both sides must be at least 1; a missing Size key reads as 0, so an unconfigured section
		/// fails this check, and so does a width of 0.5.
		/// </summary>
		public bool IsDataFilled =>
			width >= 1 &&
			height >= 1;

		/// <summary>
		/// The new object's def_units and def_fitMode are still their initial values when Get runs,
		/// so those initial values are the fallbacks used here.
		/// </summary>
		public static Tp_Scale FromIni(IniFile ini, string section)
		{
			Tp_Scale scale = new Tp_Scale();
			scale.Get(ini, section);
			return scale;
		}

		/// <summary>
		/// Every field is a value type or a string, so the copy shares no mutable state with rhs;
		/// the def_ fallbacks are copied as well, so a later Get on this object uses the same
		/// defaults as rhs.
		/// </summary>
		public virtual void Assign(Tp_Scale rhs)
		{
			pageRange = rhs.pageRange;
			width     = rhs.width;
			height    = rhs.height;
			dpi       = rhs.dpi;
			units     = rhs.units;
			fitMode   = rhs.fitMode;
			fitAlign  = rhs.fitAlign;
			nozoom    = rhs.nozoom;
			scaleType = rhs.scaleType;
			considerPageOrientation = rhs.considerPageOrientation;
			fillColor = rhs.fillColor;
			rasterizationResolution = rhs.rasterizationResolution;
			useAntialiasing = rhs.useAntialiasing;
			def_units = rhs.def_units;
			def_fitMode = rhs.def_fitMode;
		}

		/// <summary>
		/// base.Get runs first so the inherited fields are loaded before this class's own keys.
		/// FitMode and Units fall back to def_fitMode and def_units, not to the current fitMode and
		/// units, so reading a section that lacks those keys overwrites them with the def_ values.
		/// </summary>
		public override void Get(IniFile ini, string section, string name = "")
		{
			base.Get(ini, section, name);

			pageRange = ini.GetString(section, "PageRange", "all");
			fitMode   = (FitMode)ini.GetInt(section, "FitMode", (int)def_fitMode);
			// Width and height share one Size key: index 0 holds width and index 1 holds height,
			// and Set writes them with the same indices.
			width     = ini.GetFloat(section, "Size", 0, 0);
			height    = ini.GetFloat(section, "Size", 0, 1);

			dpi       = ini.GetFloat(section, "Dpi", 96);
			// Clamp a too-small dpi, e.g. Dpi=30 becomes 54 while Dpi=72 is kept.
			if (dpi < 54)
				dpi = 54;

			units     = (Unit)ini.GetInt(section, "Units", (int)def_units);
			nozoom    = ini.GetBool(section, "Nozoom");

			scaleType = (ScaleType)ini.GetInt(section, "ScaleType", (int)ScaleType.Bilinear);
			considerPageOrientation = ini.GetBool(section, "ConsiderPageOrientation", true);
			fitAlign  = (Position)ini.GetInt(section, "FitAlign");
			fillColor = ini.GetUInt(section, "FillColor", defaultFillColor);
			rasterizationResolution = ini.GetInt(section, "RasterizationResolution", 300);
			useAntialiasing = ini.GetBool(section, "UseAntialiasing", true);
		}

		/// <summary>
		/// Writes the same keys Get reads, so a Set followed by Get restores these fields; the def_
		/// fields are not written.
		/// </summary>
		public override void Set(IniFile ini, string section, string name = "")
		{
			base.Set(ini, section, name);
			ini.SetString(section, "PageRange", pageRange);
			ini.SetInt(section, "FitMode", (int)fitMode);
			ini.SetFloat(section, "Size", width, 0);
			ini.SetFloat(section, "Size", height, 1);
			// Only the written value is clamped; a field holding 40 stays 40 in memory but is
			// stored as 54.
			ini.SetFloat(section, "Dpi", dpi < 54 ? 54 : dpi);
			ini.SetInt(section, "Units", (int)units);
			ini.SetBool(section, "Nozoom", nozoom);
			ini.SetInt(section, "ScaleType", (int)scaleType);
			ini.SetBool(section, "ConsiderPageOrientation", considerPageOrientation);
			ini.SetInt(section, "FitAlign", (int)fitAlign);
			// The color is formatted as eight uppercase hex digits, e.g. 0xFFFFFFFF is written as
			// FFFFFFFF.
			ini.SetUInt(section, "FillColor", fillColor, 0, "{0:X8}");
			ini.SetInt(section, "RasterizationResolution", rasterizationResolution);
			ini.SetBool(section, "UseAntialiasing", useAntialiasing);
		}
	}

	#endregion

	#region AuthenticationData

	/// <summary>
	/// Credential fields shared by the SMTP and incoming-mail settings. Its own Get and Set do
	/// nothing; each subclass reads and writes these fields itself in its overrides without calling
	/// the base versions.
	/// </summary>
	public class AuthenticationData : Tp_Base
	{
		public Authentication authentication;
		public string         userName;
		public string         password;
		public string		  clientId;
		public string		  clientSecretValue;
		public string         tenantId;

		public override void Get(IniFile ini, string section, string name)
		{
		}

		public override void Set(IniFile ini, string section, string name)
		{
		}
	}

	#endregion

	#region Tp_SMTPServerSettings

	public class Tp_SMTPServerSettings : AuthenticationData
	{
		/// <summary>
		/// These port numbers serve as the Port fallback in Get and as the cases ResolveAutoSsl
		/// checks.
		/// </summary>
		public const int DefaultPort = 25;
		public const int AlternativeExplicitSslPort = 587;
		public const int DefaultImplicitSslPort = 465;
		/// <summary>
		/// Fallback for the Timeout key in Get.
		/// </summary>
		public const int DefaultTimeout = 1;

		public string   server;
		public int      port;
		public SslMode  sslMode;
		public decimal  timeout;
		public string   fromAddress;
		public string   toAddress;	// Content is normally defined in the folder monitor settings
		public string   replyToAddress;
        public string	person;
		public string   bcc;
		/// <summary>
		/// Virtual so a derived class can supply another fallback; it is used only when the Subject
		/// key is missing at Get time, and Def_Body and Def_Person work the same way for their
		/// keys.
		/// </summary>
		public virtual string Def_Subject { get { return "Subject"; } }
		public string   subject;
		public virtual string Def_Body { get { return "Mail body"; } }
		public string   body;
		public bool     bodyInTextFormat;
		public string   body_textOrHtmlFilepath;
		public string   tokenHost;			// OAuth 2.0: host that issues the token
		public bool     addTokenWhenAbsent;	// OAuth 2.0: sign in for a new token when the cache has none
		public virtual string Def_Person => "";

		/// <summary>
		/// Only server, sender and recipient are checked; credentials are not, and details is
		/// always set to null.
		/// </summary>
		public override bool IsDataFilledIn(out string details)
		{
			details = null;
			return 
				!server.IsNullOrEmpty() &&
				!fromAddress.IsNullOrEmpty() &&
				!toAddress.IsNullOrEmpty();
		}

		/// <summary>
		/// Always builds the base type, so overridden Def_ values of a derived class are not used
		/// here.
		/// </summary>
		public static Tp_SMTPServerSettings FromIni(IniFile ini, string section)
		{
			Tp_SMTPServerSettings settings = new Tp_SMTPServerSettings();
			settings.Get(ini, section);
			return settings;
		}

		/// <summary>
		/// Creates a Tp_SMTPServerSettings, so a derived class that does not override this gets a
		/// base-type copy holding only the fields Assign copies.
		/// </summary>
		public virtual Tp_SMTPServerSettings Clone()
		{
			Tp_SMTPServerSettings settings = new Tp_SMTPServerSettings();
			settings.Assign(this);
			return settings;
		}

		/// <summary>
		/// Copies the inherited credential fields along with this class's own; all are strings,
		/// enums, numbers or booleans, so nothing mutable is shared with rhs.
		/// </summary>
		public virtual void Assign(Tp_SMTPServerSettings rhs)
		{
			server               = rhs.server;
			port                 = rhs.port;
			authentication       = rhs.authentication;
			userName             = rhs.userName;
			password             = rhs.password;
			clientId			 = rhs.clientId;
			clientSecretValue	 = rhs.clientSecretValue;
			tenantId             = rhs.tenantId;
			tokenHost            = rhs.tokenHost;
			addTokenWhenAbsent   = rhs.addTokenWhenAbsent;
			person 			     = rhs.person;
			bcc                  = rhs.bcc;
			fromAddress          = rhs.fromAddress;
			toAddress            = rhs.toAddress;
			replyToAddress       = rhs.replyToAddress;
			subject              = rhs.subject;
			body                 = rhs.body;
			bodyInTextFormat     = rhs.bodyInTextFormat;
			body_textOrHtmlFilepath = rhs.body_textOrHtmlFilepath;
			sslMode              = rhs.sslMode;
			timeout              = rhs.timeout;
		}

		/// <summary>
		/// Missing keys fall back to port 25, SslMode.Auto, UsernamePassword authentication and the
		/// Def_ texts for person, subject and body.
		/// </summary>
		public override void Get(IniFile ini, string section, string name = "")
		{
			server               = ini.GetString(section, "Server");
			port                 = ini.GetInt(section, "Port", DefaultPort);
			sslMode              = (SslMode)ini.GetInt(section, "SslMode", (int)SslMode.Auto);
			timeout              = ini.GetFloat(section, "Timeout", DefaultTimeout);
			authentication       = (Authentication)	ini.GetInt(section, "Authentication", (int)Authentication.UsernamePassword);
			userName             = ini.GetString(section, "UserName");
			// Password and ClientSecretValue are stored encrypted and decrypted on read; Set
			// writes them through the matching encrypted call.
			password             = ini.GetEncryptedString(section, "Password");
			clientId			 = ini.GetString(section, "ClientId");
			clientSecretValue	 = ini.GetEncryptedString(section, "ClientSecretValue");
			tenantId 			 = ini.GetString(section, "TenantId");
			tokenHost            = ini.GetString(section, "TokenHost");
			addTokenWhenAbsent   = ini.GetBool(section, "AddTokenWhenAbsent", true);
			person               = ini.GetString(section, "Person", Def_Person);
			bcc                  = ini.GetString(section, "Bcc");
			fromAddress          = ini.GetString(section, "FromAddress");
			toAddress            = ini.GetString(section, "ToAddress");
			replyToAddress       = ini.GetString(section, "ReplyToAddress");
			subject              = ini.GetString(section, "Subject", Def_Subject);
			body                 = ini.GetString(section, "Body", Def_Body);
			bodyInTextFormat     = ini.GetBool(section, "BodyInTextFormat", true);
			body_textOrHtmlFilepath = ini.GetString(section, "Body_TextOrHtmlFilepath", null);
		}

		/// <summary>
		/// Writes every key that Get reads, so a Set followed by Get restores the same values.
		/// </summary>
		public override void Set(IniFile ini, string section, string name = "")
		{
			ini.SetString(section, "Server", server);
			ini.SetInt(section, "Port", port);
			ini.SetInt(section, "SslMode", (int)sslMode);
			ini.SetFloat(section, "Timeout", timeout);
			ini.SetInt(section, "Authentication", (int)authentication);
			ini.SetString(section, "UserName", userName);
			ini.SetEncryptedString(section, "Password", password);
			ini.SetString(section, "ClientId", clientId);
			ini.SetEncryptedString(section, "ClientSecretValue", clientSecretValue);
			ini.SetString(section, "TenantId", tenantId);
			ini.SetString(section, "TokenHost", tokenHost);
			ini.SetBool(section, "AddTokenWhenAbsent", addTokenWhenAbsent);
			ini.SetString(section, "Person", person);
			ini.SetString(section, "Bcc", bcc);
			ini.SetString(section, "FromAddress", fromAddress);
			ini.SetString(section, "ToAddress", toAddress);
			ini.SetString(section, "ReplyToAddress", replyToAddress);
			ini.SetString(section, "Subject", subject);
			ini.SetString(section, "Body", body);
			ini.SetBool(section, "BodyInTextFormat", bodyInTextFormat);
			ini.SetString(section, "Body_TextOrHtmlFilepath", body_textOrHtmlFilepath);
		}

		/// <summary>
		/// Only Auto is resolved; an explicit mode is returned unchanged. Example: Auto with port
		/// 25 or 587 gives Explicit, while 465 or any unlisted port such as 2525 gives Implicit.
		/// </summary>
		public SslMode ResolveAutoSsl()
		{
			if (sslMode == SslMode.Auto)
			{
				switch (port)
				{
				case DefaultPort:
				case AlternativeExplicitSslPort:
					return SslMode.Explicit;
				case DefaultImplicitSslPort:
				default:
					return SslMode.Implicit;
				}
			}

			return sslMode;
		}
	}

	#endregion

	#region Tp_IncomingEMailSettings

	/// <summary>
	/// Settings for a mailbox that is polled over IMAP or POP3: connection and credentials, message
	/// filters, and what happens to processed and failed messages.
	/// </summary>
	public class Tp_IncomingEMailSettings : AuthenticationData	
	{
		public const int Imap_DefaultPort = 143;
		public const int Imap_DefaultImplicitSslPort = 993;
		public const int Pop3_DefaultPort = 110;
		public const int Pop3_DefaultImplicitSslPort = 995;

		/// <summary>
		/// Casting from the stored int; -1 means the attachment filter is off, which
		/// HasAttachment2Bool turns into null.
		/// </summary>
		public enum HasAttachment
		{
			No = 0,
			Yes = 1,
			DoesnotMatter = -1,
		}

		public enum ServerType
		{
			POP3 = 0,
			IMAP = 1,
		}

		/// <summary>
		/// None is -1, which Get uses as the fallback for both the processed and the failed action.
		/// </summary>
		public enum PostProcessAction
		{
			DeleteFromServer = 0,
			MoveToAnotherFolder = 1,
			None = -1,
		}

		public string			address;
		public string			server;
		public string			startFolder;	// Only for IMAP
		public ServerType		serverType;
		public int				port;
		public SslMode			sslMode;
		public string			from;			// Email address
		public string			subject;
		public List<string>		hasTheWords;
		public List<string>		doesntHaveWords;
		/// <summary>
		/// Get falls back to -1 when the Size key is missing; sizeGreatherThan picks the direction
		/// of the comparison.
		/// </summary>
		public int				size;
		public bool				sizeGreatherThan;
		public bool				getOnlyUnreadMessages;
		/// <summary>
		/// Stored as TimeSpan ticks; the Get fallback of one day is 864,000,000,000 ticks.
		/// </summary>
		public long				arrivedSince;
		public HasAttachment	hasAttachment;
		public bool				enhancedFiltering;
		public PostProcessAction processedFilesAction;
		public PostProcessAction failedFilesAction;
		public bool				processedMarkAsRead;
		public bool             failedMarkAsRead;
		public string			processedFolder;
		public string			failedFolder;	// Only for IMAP

		/// <summary>
		/// The address must be non-empty and contain an @, and server, userName and password must
		/// all be set; details is always null.
		/// </summary>
		public override bool IsDataFilledIn(out string details)
		{
			details = null;
			return
				!address.IsNullOrEmpty() && address.Contains("@") &&
				!server.IsNullOrEmpty() &&
				!userName.IsNullOrEmpty() &&
				!password.IsNullOrEmpty();
		}
		/// <summary>
		/// Yes gives true, DoesnotMatter gives null, and No or any other cast value gives false.
		/// </summary>
		public bool? HasAttachment2Bool()
		{
			if (hasAttachment == HasAttachment.DoesnotMatter)
				return null;
			return hasAttachment == HasAttachment.Yes;
		}

		public static Tp_IncomingEMailSettings FromIni(IniFile ini, string section)
		{
			Tp_IncomingEMailSettings settings = new Tp_IncomingEMailSettings();
			settings.Get(ini, section);
			return settings;
		}

		/// <summary>
		/// Unlike the SMTP version this is not virtual, so it always returns this exact type.
		/// </summary>
		public Tp_IncomingEMailSettings Clone()
		{
			Tp_IncomingEMailSettings settings = new Tp_IncomingEMailSettings();
			settings.Assign(this);
			return settings;
		}

		/// <summary>
		/// Both word lists are copied with ToList, so changing the clone's lists leaves rhs
		/// untouched; a null list stays null.
		/// </summary>
		public void Assign(Tp_IncomingEMailSettings rhs)
		{
			address					= rhs.address;
			serverType				= rhs.serverType;
			sslMode					= rhs.sslMode;
			server					= rhs.server;
			port					= rhs.port;
			startFolder				= rhs.startFolder;
			authentication			= rhs.authentication;
			userName				= rhs.userName;
			password				= rhs.password;
			clientId				= rhs.clientId;
			clientSecretValue		= rhs.clientSecretValue;
			tenantId				= rhs.tenantId;
			from					= rhs.from;
			subject					= rhs.subject;
			hasTheWords				= ( rhs.hasTheWords	 != null ? rhs.hasTheWords.ToList()	   : null );
			doesntHaveWords			= ( rhs.doesntHaveWords != null ? rhs.doesntHaveWords.ToList() : null );
			size					= rhs.size;
			sizeGreatherThan		= rhs.sizeGreatherThan;
			getOnlyUnreadMessages	= rhs.getOnlyUnreadMessages;
			arrivedSince			= rhs.arrivedSince;
			hasAttachment			= rhs.hasAttachment;
			enhancedFiltering		= rhs.enhancedFiltering;
			processedFilesAction	= rhs.processedFilesAction;
			failedFilesAction		= rhs.failedFilesAction;
			processedMarkAsRead		= rhs.processedMarkAsRead;
			failedMarkAsRead		= rhs.failedMarkAsRead;
			processedFolder			= rhs.processedFolder;
			failedFolder			= rhs.failedFolder;
		}

		/// <summary>
		/// Missing keys fall back to IMAP on port 993 with SslMode.Auto, a start folder of Inbox,
		/// only unread messages from the last day, no attachment filter, and no post-process
		/// action.
		/// </summary>
		public override void Get(IniFile ini, string section, string name = "")
		{
			address					= ini.GetString(section, "Address");
			serverType				= (ServerType)ini.GetInt(section, "ServerType", (int)ServerType.IMAP);
			// The fallback port 993 pairs with the IMAP fallback type, so an Auto mode resolves to
			// Implicit when both keys are missing.
			port					= ini.GetInt(section, "Port", Imap_DefaultImplicitSslPort);
			sslMode					= (SslMode)ini.GetInt(section, "SslMode", (int)SslMode.Auto);
			server					= ini.GetString(section, "Server");
			startFolder				= ini.GetString(section, "StartFolder", "Inbox");   // Only for IMAP
			authentication			= (Authentication)ini.GetInt(section, "Authentication", (int)Authentication.UsernamePassword);
			userName				= ini.GetString(section, "UserName");
			password				= ini.GetEncryptedString(section, "Password");
			clientId				= ini.GetString(section, "ClientId");
			clientSecretValue		= ini.GetEncryptedString(section, "ClientSecretValue");
			tenantId				= ini.GetString(section, "TenantId");
			from					= ini.GetString(section, "From");
			subject					= ini.GetString(section, "Subject");
			hasTheWords				= ini.GetStringList(section, "HasTheWords");
			doesntHaveWords			= ini.GetStringList(section, "DoesntHaveWords");
			size					= ini.GetInt(section, "Size", -1);
			sizeGreatherThan		= ini.GetBool(section, "SizeGreatherThan", true);
			getOnlyUnreadMessages	= ini.GetBool(section, "GetOnlyUnreadMessages", true);
			arrivedSince			= ini.GetLong(section, "ArrivedSince", TimeSpan.FromDays(1).Ticks);
			hasAttachment			= (HasAttachment)ini.GetInt(section, "HasAttachment", (int)HasAttachment.DoesnotMatter);
			enhancedFiltering		= ini.GetBool(section, "EnhancedFiltering", false);
			processedFilesAction	= (PostProcessAction)ini.GetInt(section, "ProcessedFilesAction", (int)PostProcessAction.None);
			failedFilesAction		= (PostProcessAction)ini.GetInt(section, "FailedFilesAction", (int)PostProcessAction.None);
			processedMarkAsRead		= ini.GetBool(section, "ProcessedMarkAsRead", true);
			failedMarkAsRead		= ini.GetBool(section, "FailedMarkAsRead", true);
			processedFolder			= ini.GetString(section, "ProcessedFolder");
			failedFolder			= ini.GetString(section, "FailedFolder");
		}

		/// <summary>
		/// Writes every key Get reads, using the same names and the encrypted calls for both
		/// secrets.
		/// </summary>
		public override void Set(IniFile ini, string section, string name = "")
		{
			ini.SetString(section, "Address", address);
			ini.SetInt(section, "ServerType", (int)serverType);
			ini.SetInt(section, "Port", port);
			ini.SetInt(section, "SslMode", (int)sslMode);
			ini.SetString(section, "Server", server);
			ini.SetString(section, "StartFolder", startFolder);
			ini.SetInt(section, "Authentication", (int)authentication);
			ini.SetString(section, "UserName", userName);
			ini.SetEncryptedString(section, "Password", password);
			ini.SetString(section, "ClientId", clientId);
			ini.SetEncryptedString(section, "ClientSecretValue", clientSecretValue);
			ini.SetString(section, "TenantId", tenantId);
			ini.SetString(section, "From", from);
			ini.SetString(section, "Subject", subject);
			// Entries for both word lists are removed first, so whatever is left under those keys
			// comes only from the lists written next.
			ini.RemoveEntries(section, "HasTheWords", "DoesntHaveWords");
			ini.SetStringList(section, "HasTheWords", hasTheWords);
			ini.SetStringList(section, "DoesntHaveWords", doesntHaveWords);
			ini.SetInt(section, "Size", size);
			ini.SetBool(section, "SizeGreatherThan", sizeGreatherThan);
			ini.SetBool(section, "GetOnlyUnreadMessages", getOnlyUnreadMessages);
			ini.SetLong(section, "ArrivedSince", arrivedSince);
			ini.SetInt(section, "HasAttachment", (int)hasAttachment);
			ini.SetBool(section, "EnhancedFiltering", enhancedFiltering);
			ini.SetInt(section, "ProcessedFilesAction", (int)processedFilesAction);
			ini.SetInt(section, "FailedFilesAction", (int)failedFilesAction);
			ini.SetBool(section, "ProcessedMarkAsRead", processedMarkAsRead);
			ini.SetBool(section, "FailedMarkAsRead", failedMarkAsRead);
			ini.SetString(section, "ProcessedFolder", processedFolder);
			ini.SetString(section, "FailedFolder", failedFolder);
		}

		/// <summary>
		/// Compares every field that Get reads, including both secrets as they are held in memory;
		/// the word lists are compared through ListsEqual rather than by reference, so a clone
		/// compares equal to its source.
		/// </summary>
		public virtual bool Equals(in Tp_IncomingEMailSettings rhs)
		{
			return rhs != null &&
				address == rhs.address &&
				server == rhs.server &&
				startFolder == rhs.startFolder &&
				authentication == rhs.authentication &&
				userName == rhs.userName &&
				password == rhs.password &&
				clientId == rhs.clientId &&
				clientSecretValue == rhs.clientSecretValue &&
				tenantId == rhs.tenantId &&
				serverType == rhs.serverType &&
				port == rhs.port &&
				sslMode == rhs.sslMode &&
				from == rhs.from &&
				subject == rhs.subject &&
				EnumerableExtensions.ListsEqual(hasTheWords, rhs.hasTheWords) &&
				EnumerableExtensions.ListsEqual(doesntHaveWords, rhs.doesntHaveWords) &&
				size == rhs.size &&
				sizeGreatherThan == rhs.sizeGreatherThan &&
				getOnlyUnreadMessages == rhs.getOnlyUnreadMessages &&
				arrivedSince == rhs.arrivedSince &&
				hasAttachment == rhs.hasAttachment &&
				enhancedFiltering == rhs.enhancedFiltering &&
				processedFilesAction == rhs.processedFilesAction &&
				failedFilesAction == rhs.failedFilesAction &&
				processedMarkAsRead == rhs.processedMarkAsRead &&
				failedMarkAsRead == rhs.failedMarkAsRead &&
				processedFolder == rhs.processedFolder &&
				failedFolder == rhs.failedFolder;
		}

		/// <summary>
		/// Only Auto is resolved; otherwise sslMode is returned. IMAP on 143 gives Explicit, on 993
		/// or any other port such as 1143 gives Implicit; POP3 on 110 gives Explicit, on 995 or any
		/// other port gives Implicit. A serverType that is neither value leaves Auto unresolved.
		/// </summary>
		public SslMode ResolveAutoSsl()
		{
			if (sslMode == SslMode.Auto)
			{
				if (serverType == ServerType.IMAP)
				{
					switch (port)
					{
					case Imap_DefaultPort:	// 143 (non-SSL)
						return SslMode.Explicit;
					case Imap_DefaultImplicitSslPort:
					default:
						return SslMode.Implicit;
					}
				}

				if (serverType == ServerType.POP3)
				{
					switch (port)
					{
					case Pop3_DefaultPort:	// 110 (non-SSL)
						return SslMode.Explicit;
					case Pop3_DefaultImplicitSslPort:
					default:
						return SslMode.Implicit;
					}
				}
			}

			return sslMode;
		}
	}

	#endregion

	#region Tp_EMailPostProcess

	/// <summary>
	/// One instruction for a single message, identified by uid: whether to mark it read and which
	/// post-process action to take, with the target folder for a move.
	/// </summary>
	public class Tp_EMailPostProcess : Tp_Base
	{
		public string	uid;
		public bool		markAsRead;
		public Tp_IncomingEMailSettings.PostProcessAction action;
		public string	folder;

		public static Tp_EMailPostProcess FromIni(IniFile ini, string section)
		{
			Tp_EMailPostProcess post = new Tp_EMailPostProcess();
			post.Get(ini, section);
			return post;
		}

		public override void Get(IniFile ini, string section, string name = null)
		{
			uid = ini.GetString(section, "Uid");
			// Missing keys fall back to marking as read and to the None action.
			markAsRead = ini.GetBool(section, "MarkAsRead", true);
			action = (Tp_IncomingEMailSettings.PostProcessAction)ini.GetInt(section, "Action", (int)Tp_IncomingEMailSettings.PostProcessAction.None);
			folder = ini.GetString(section, "Folder");
		}

		public override void Set(IniFile ini, string section, string name = null)
		{
			ini.SetString(section, "Uid", uid);
			ini.SetBool(section, "MarkAsRead", markAsRead);
			ini.SetInt(section, "Action", (int)action);
			ini.SetString(section, "Folder", folder);
		}

		/// <summary>
		/// True only when no action is set and the message is not to be marked read; folder plays
		/// no part. Example: None with markAsRead false gives true, None with markAsRead true gives
		/// false.
		/// </summary>
		public bool NothingToDo()
		{
			return
				action == Tp_IncomingEMailSettings.PostProcessAction.None &&
				!markAsRead;
		}
	}

	#endregion

	#region Tp_FtpSettings

	/// <summary>
	/// FTP or SFTP transfer settings. This class does not derive from Tp_Base, so its Get and Set
	/// are plain two-argument methods rather than overrides.
	/// </summary>
	public class Tp_FtpSettings
	{
		public const int FTP_DefaultPort = 21;
		public const int FTP_DefaultImplicitSslPort = 990;
		public const int SFTP_DefaultPort = 22;

		public enum ProtocolType
		{
			Ftp = 0,
			Sftp = 1,
		}

		public enum SFtpAuthentication
		{
			UsernameAndPassword = 0,
			UsernamePasswordAndSSHKeyFile = 1,
			UsernameAndSSHKeyFile = 2,
		}

		public string			hostName;
		public string			userName;
		public string			password;
		public string			startFolder;
		public List<string>		includeMasks;
		public List<string>		excludeMasks;
		public bool				recurseSubFolders;
		public bool				moveFiles;			// True - Move from the monitored folder to the selected subfolder, False - copy

		public int				port;
		public bool 			deleteEmptySubfolders;
		public bool				keepOriginalSubfolders;
		public ProtocolType		type;
		public SslMode			sslMode;
		public ExistingFileMode	existingFileMode;
		public SFtpAuthentication authentication;
		public string			keyFile;		// Full path to key file
		public string			keyFilePassword;

		/// <summary>
		/// False when the list is null, empty, or holds only blank or whitespace entries;
		/// HasExcludeMasks applies the same rule.
		/// </summary>
		public bool HasIncludeMasks => !MasksAreEmpty(includeMasks);
		public bool HasExcludeMasks => !MasksAreEmpty(excludeMasks);

		/// <summary>
		/// Host and user are always required; the password may be empty only for SFTP with
		/// key-file-only authentication. Example: FTP with no password gives false, SFTP with
		/// UsernameAndSSHKeyFile and no password gives true, SFTP with
		/// UsernamePasswordAndSSHKeyFile still needs a password. keyFile itself is not checked.
		/// </summary>
		public bool IsDataFilled =>
			!hostName.IsNullOrEmpty() &&
			!userName.IsNullOrEmpty() &&
			(!password.IsNullOrEmpty() || (type == ProtocolType.Sftp && authentication == SFtpAuthentication.UsernameAndSSHKeyFile));

		public static Tp_FtpSettings FromIni(IniFile ini, string section)
		{
			Tp_FtpSettings settings = new Tp_FtpSettings();
			settings.Get(ini, section);
			return settings;
		}

		public Tp_FtpSettings Clone()
		{
			Tp_FtpSettings settings = new Tp_FtpSettings();
			settings.Assign(this);
			return settings;
		}

		/// <summary>
		/// Mask lists are copied into new lists, so the copy and rhs can change their masks
		/// independently; null stays null.
		/// </summary>
		public void Assign(Tp_FtpSettings rhs)
		{
			hostName					= rhs.hostName;
			userName					= rhs.userName;
			password					= rhs.password;
			startFolder					= rhs.startFolder;
			includeMasks				= (rhs.includeMasks == null ? null : new List<string>(rhs.includeMasks));
			excludeMasks				= (rhs.excludeMasks == null ? null : new List<string>(rhs.excludeMasks));
			recurseSubFolders			= rhs.recurseSubFolders;
			moveFiles					= rhs.moveFiles;
			type						= rhs.type;
			port						= rhs.port;
			deleteEmptySubfolders		= rhs.deleteEmptySubfolders;
			keepOriginalSubfolders		= rhs.keepOriginalSubfolders;
			sslMode						= rhs.sslMode;
			existingFileMode			= rhs.existingFileMode;
			authentication				= rhs.authentication;
			keyFile						= rhs.keyFile;
			keyFilePassword				= rhs.keyFilePassword;
		}

		/// <summary>
		/// Keys differ from field names in places: the masks live under IncludeMask and
		/// ExcludeMask, and existingFileMode under ExistingFileActions; Set uses the same names.
		/// </summary>
		public void Get(IniFile ini, string section)
		{
			hostName					= ini.GetString(section, "HostName");
			userName					= ini.GetString(section, "UserName");
			password					= ini.GetEncryptedString(section, "Password");
			startFolder					= ini.GetString(section, "StartFolder");
			includeMasks				= ini.GetStringList(section, "IncludeMask");
			excludeMasks				= ini.GetStringList(section, "ExcludeMask");
			recurseSubFolders			= ini.GetBool(section, "RecurseSubfolders", true);
			moveFiles					= ini.GetBool(section, "MoveFiles", true);
			type						= (ProtocolType)ini.GetInt(section, "Type", (int)ProtocolType.Ftp);
			// The Port fallback is FTP_DefaultPort whatever Type was read, so an SFTP section
			// without a Port key reads 21.
			port						= ini.GetInt(section, "Port", FTP_DefaultPort);
			deleteEmptySubfolders		= ini.GetBool(section, "DeleteEmptySubfolders");
			keepOriginalSubfolders		= ini.GetBool(section, "KeepOriginalSubfolders", true);
			// Missing keys fall back to explicit SSL, CreateNewFile for existing files, and
			// username-and-password authentication.
			sslMode						= (SslMode)ini.GetInt(section, "SslMode", (int)SslMode.Explicit);
			existingFileMode			= (ExistingFileMode)ini.GetInt(section, "ExistingFileActions", (int)ExistingFileMode.CreateNewFile);
			authentication				= (SFtpAuthentication)ini.GetInt(section, "Authentication", (int)SFtpAuthentication.UsernameAndPassword);
			keyFile						= ini.GetString(section, "KeyFile");
			keyFilePassword				= ini.GetEncryptedString(section, "KeyFilePassword");
		}

		/// <summary>
		/// Writes the same keys Get reads, with the password and key-file password through the
		/// encrypted call.
		/// </summary>
		public void Set(IniFile ini, string section)
		{
			ini.SetString(section, "HostName", hostName);
			ini.SetString(section, "UserName", userName);
			ini.SetEncryptedString(section, "Password", password);
			ini.SetString(section, "StartFolder", startFolder);
			// Existing mask entries are removed before the lists are written, so what remains
			// under those keys comes only from the current lists.
			ini.RemoveEntries(section, "IncludeMask", "ExcludeMask");
			ini.SetStringList(section, "IncludeMask", includeMasks);
			ini.SetStringList(section, "ExcludeMask", excludeMasks);
			ini.SetBool(section, "RecurseSubfolders", recurseSubFolders);
			ini.SetBool(section, "MoveFiles", moveFiles);
			ini.SetInt(section, "Type", (int)type);
			ini.SetInt(section, "Port", port);
			ini.SetBool(section, "DeleteEmptySubfolders", deleteEmptySubfolders);
			ini.SetBool(section, "KeepOriginalSubfolders", keepOriginalSubfolders);
			ini.SetInt(section, "SslMode", (int)sslMode);
			ini.SetInt(section, "ExistingFileActions", (int)existingFileMode);
			ini.SetInt(section, "Authentication", (int)authentication);
			ini.SetString(section, "KeyFile", keyFile);
			ini.SetEncryptedString(section, "KeyFilePassword", keyFilePassword);
		}

		/// <summary>
		/// Returns false at the first mask that has a non-whitespace character; a null or empty
		/// list, or one of only blank entries, counts as empty. Example: a list holding an empty
		/// string and two spaces gives true, while one holding an empty string and *.pdf gives
		/// false.
		/// </summary>
		private bool MasksAreEmpty(List<string> masks)
		{
			if (!masks.IsNullOrEmpty())
			{
				foreach (string mask in masks)
				{
					if (!string.IsNullOrWhiteSpace(mask))
						return false;
				}
				return true;
			}
			else
				return true;
		}

		/// <summary>
		/// Compares every field Get reads, including both passwords as held in memory; masks are
		/// compared through ListsEqual, so a clone compares equal to its source.
		/// </summary>
		public virtual bool Equals(in Tp_FtpSettings rhs)
		{
			return rhs != null &&
				hostName == rhs.hostName &&
				userName == rhs.userName &&
				password == rhs.password &&
				startFolder == rhs.startFolder &&
				EnumerableExtensions.ListsEqual(includeMasks, rhs.includeMasks) &&
				EnumerableExtensions.ListsEqual(excludeMasks, rhs.excludeMasks) &&
				recurseSubFolders == rhs.recurseSubFolders &&
				moveFiles == rhs.moveFiles &&
				port == rhs.port &&
				deleteEmptySubfolders == rhs.deleteEmptySubfolders &&
				keepOriginalSubfolders == rhs.keepOriginalSubfolders &&
				type == rhs.type &&
				sslMode == rhs.sslMode &&
				existingFileMode == rhs.existingFileMode &&
				authentication == rhs.authentication &&
				keyFile == rhs.keyFile &&
				keyFilePassword == rhs.keyFilePassword;
		}
	}

	#endregion
}
