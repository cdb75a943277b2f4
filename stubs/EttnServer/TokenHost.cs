// Stand-in for the waybill register's token host: it gives out JSON Web Tokens (HS256, through
// the JWT package) under a key made at start, and checks them, signature and expiry.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using JWT.Algorithms;
using JWT.Builder;

namespace EttnServer
{
	class TokenHost
	{
		readonly byte[] _Key = new byte[32];

		public TokenHost()
		{
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(_Key);
		}

		/// <summary>A token for subject (a taxpayer code) and scope, good for life; doc names the one document a download token opens.</summary>
		public string Issue(string subject, string scope, string doc, TimeSpan life, out DateTimeOffset expires)
		{
			expires = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds());
			var b = JwtBuilder.Create()
				.WithAlgorithm(new HMACSHA256Algorithm())
				.WithSecret(_Key)
				.AddClaim(ClaimName.Issuer, "ettn-auth")
				.AddClaim(ClaimName.Subject, subject)
				.AddClaim(ClaimName.ExpirationTime, expires.ToUnixTimeSeconds())
				.AddClaim("scope", scope);
			if (doc != null)
				b.AddClaim("doc", doc);
			return b.Encode();
		}

		/// <summary>True when token holds, has not expired and was given for scope, and for subject and doc where they are named.</summary>
		public bool Check(string token, string subject, string scope, string doc = null)
		{
			if (string.IsNullOrEmpty(token))
				return false;
			IDictionary<string, object> claims;
			try
			{
				claims = JwtBuilder.Create()
					.WithAlgorithm(new HMACSHA256Algorithm())
					.WithSecret(_Key)
					.MustVerifySignature()
					.Decode<Dictionary<string, object>>(token);
			}
			catch (Exception)
			{
				return false;
			}
			return (subject == null || Claim(claims, "sub") == subject) && Claim(claims, "scope") == scope
				&& (doc == null || Claim(claims, "doc") == doc);
		}

		static string Claim(IDictionary<string, object> claims, string name) => claims.TryGetValue(name, out var v) ? v?.ToString() : null;
	}
}
