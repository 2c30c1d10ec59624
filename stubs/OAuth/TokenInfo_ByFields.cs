// Stand-in for the OAuth 2.0 sign-in service (not part of this project): a token cache entry.
// There is no sign-in service to reach, so no entry ever gets a token here.
using System;

namespace Utils
{
	public class TokenOutData
	{
		public string tokenOrCode;
	}

	public class TokenInfo_ByFields
	{
		public string clientId, clientSecret, tokenHost, tenant;
		public TokenOutData outData = new TokenOutData();
		public DateTime expiration;

		/// <summary>Starts signing in for an SMTP token; url is the authorization page to show.</summary>
		public RC BeginGetNewTokenByCode_ForSMTP(out string url)
		{
			url = null;
			return RC.GenerateOAuth20AccessTokenFailed;
		}
	}
}
