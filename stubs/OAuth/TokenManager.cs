// Stand-in for the OAuth 2.0 sign-in service (not part of this project): the token cache, kept in memory.
using System.Collections.Generic;

namespace Utils
{
	public class TokenManager
	{
		readonly Dictionary<(string, string, string), TokenInfo_ByFields> cache = new Dictionary<(string, string, string), TokenInfo_ByFields>();

		/// <summary>The cached entry, or an entry with no token when none is cached.</summary>
		public TokenInfo_ByFields Find(string tokenHost, string clientId, string tenant)
		{
			return cache.TryGetValue((tokenHost, clientId, tenant), out var ti) ? ti
				: new TokenInfo_ByFields { tokenHost = tokenHost, clientId = clientId, tenant = tenant };
		}

		public RC Add(string clientId_, string clientSecret_, string tokenHost_, string tenant_, out TokenInfo_ByFields ti, out string errorDetails)
		{
			errorDetails = null;
			if (cache.TryGetValue((tokenHost_, clientId_, tenant_), out ti))
				return RC.TokenAlreadyExists;
			ti = new TokenInfo_ByFields { clientId = clientId_, clientSecret = clientSecret_, tokenHost = tokenHost_, tenant = tenant_ };
			cache.Add((tokenHost_, clientId_, tenant_), ti);
			return RC.Ok;
		}
	}
}
