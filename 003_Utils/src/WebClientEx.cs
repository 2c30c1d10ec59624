/*
 * WebClient that applies a timeout, a user agent and automatic redirects to each HTTP request, and
 * enables newer TLS versions where the OS allows. The download methods store the user agent for
 * GetWebRequest to pick up. On failure they return false, with the exception text in errorMsg and
 * its message in shortErrorMsg; these fields are not cleared by a later success.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace Utils
{
  public class WebClientEx : WebClient
  {
    /// <summary>
    /// Request timeout in milliseconds, passed to HttpWebRequest.Timeout.
    /// </summary>
    public int timeout = 5000;

    protected override WebRequest? GetWebRequest(Uri address)
    {
      try
      {
        // ServicePointManager.SecurityProtocol is process-wide, so this setting affects every
        // request made in the process, not just this client's.
        ServicePointManager.SecurityProtocol = (SecurityProtocolType)GetSecurityProtocolType();
        var request = (HttpWebRequest)base.GetWebRequest(address)!;
        request.Timeout = timeout;
        request.UserAgent = userAgent;
        request.AllowAutoRedirect = true;
        return request;
      }
      catch
      {
        // If the request is not an HttpWebRequest, the cast throws and this returns a plain base
        // request without these settings.
        return base.GetWebRequest(address);
      }
    }

    public bool GetFile(out string to, string url, string userAgent)
    {
      to = "";
      this.userAgent = userAgent;
      try
      {
        to = DownloadString(url);
      }
      catch (Exception e)
      {
        errorMsg = e.ToString();
        shortErrorMsg = e.Message;
        return false;
      }
      // An empty response body counts as failure.
      return to != "";
    }

    /// <summary>
    /// To use this method:
    /// - specify url
    /// - if needed, specify userAgent
    /// </summary>
    public bool SaveFileToFolder(string outFolder, string url, string userAgent, out string? filepath)
    {
      filepath = null;
      this.userAgent = userAgent;
      try
      {
        var uri = new Uri(url);
        var uid = uri.LocalPath;
        string localFilename = LongPath.GetFileName(uid);
        // The file name comes from the URL path; when that yields no name, file.html is used.
        if (localFilename.IsNullOrEmpty()) localFilename = "file.html";

        var localPath = LongPath.Combine(outFolder, localFilename);
        DownloadFile(url, localPath);
        filepath = localPath;
      }
      catch (Exception e)
      {
        errorMsg = e.ToString();
        shortErrorMsg = e.Message;
        return false;
      }
      return true;
    }

    /// <summary>
    /// To use this method:
    /// - specify url
    /// - if needed, specify userAgent
    /// </summary>
    public bool SaveFileToFolderWithUniqueSubfolder(string outFolder, string url, string userAgent, out string? filepath)
    {
      static string Url2ValidSubpath(string url)
      {
        var urlPath = url;
        urlPath = urlPath.TrimStart("http://", true, System.StringComparison.OrdinalIgnoreCase);
        urlPath = urlPath.TrimStart("https://", true, System.StringComparison.OrdinalIgnoreCase);
        var invalidChars = System.IO.Path.GetInvalidFileNameChars();
        var result = new StringBuilder(urlPath.Length * 2);
        foreach (var c in urlPath)
        {
          if (c == '/') result.Append('\\');
          else if (invalidChars.Contains(c)) result.Append($"%{(ushort)c:X}");
          else result.Append(c);
        }
        return result.ToString();
      }

      filepath = null;
      outFolder = LongPath.Combine(outFolder, Url2ValidSubpath(url));
      if (!FSExtensions.CreateFolder(outFolder))
      {
        shortErrorMsg = errorMsg = "Can't create output folder \"" + outFolder + "\"";
        return false;
      }
      return SaveFileToFolder(outFolder, url, userAgent, out filepath);
    }

    private int GetSecurityProtocolType()
    {
      var result = SecurityProtocolType.Tls;
      // Systems older than Windows 7 get TLS 1.0 only; others also get TLS 1.1 and 1.2.
      if (OSVersionInfo.VersionNumber < OSVersionInfo.WinVersion.Win7) return (int)result;

      result |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      return (int)result;
    }

    #region Temporary variables

    /// <summary>
    /// Set by each download call before the request is created, so GetWebRequest sends the agent of
    /// the latest call.
    /// </summary>
    string? userAgent;

    public string? errorMsg;
    public string? shortErrorMsg;

    #endregion
  }
}
