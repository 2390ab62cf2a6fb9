/*
 * OAuth 1.0 request signing (RFC 5849) as CoreFlickr uses it for Flickr's token requests: the
 * request's parameters with the oauth_* ones are percent-encoded, sorted and joined, put into the
 * signature base string with the method and the normalized URL, and signed with HMAC-SHA1 under
 * the key "consumer secret&token secret".
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BRANENO.Lib.OAuth
{
	public class OAuthBase
	{
		public enum SignatureTypes
		{
			HMACSHA1,
		}

		// RFC 5849 3.6: every byte except the unreserved characters becomes %XX (upper-case hex)
		public string UrlEncode(string value)
		{
			StringBuilder result = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(value))
			{
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
				{
					result.Append(c);
				}
				else
				{
					result.AppendFormat("%{0:X2}", b);
				}
			}
			return result.ToString();
		}

		// seconds since 1970-01-01 UTC
		public string GenerateTimeStamp()
		{
			return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
		}

		public string GenerateNonce()
		{
			return Guid.NewGuid().ToString("N");
		}

		public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret, string httpMethod, string timeStamp, string nonce, string callback, string verifier, SignatureTypes signatureType, out string normalizedUrl, out string normalizedRequestParameters)
		{
			string method;
			switch (signatureType)
			{
				case SignatureTypes.HMACSHA1: method = "HMAC-SHA1"; break;
				default: throw new NotSupportedException(signatureType.ToString());
			}

			// RFC 5849 3.4.1.3: the query's pairs (form-decoded) and the protocol parameters
			List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
			foreach (string pair in url.Query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] nv = pair.Split(new char[] { '=' }, 2);
				parameters.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(nv[0].Replace('+', ' ')), nv.Length > 1 ? Uri.UnescapeDataString(nv[1].Replace('+', ' ')) : ""));
			}
			parameters.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));
			parameters.Add(new KeyValuePair<string, string>("oauth_nonce", nonce));
			parameters.Add(new KeyValuePair<string, string>("oauth_timestamp", timeStamp));
			parameters.Add(new KeyValuePair<string, string>("oauth_signature_method", method));
			parameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
			if (!string.IsNullOrEmpty(token))
				parameters.Add(new KeyValuePair<string, string>("oauth_token", token));
			if (!string.IsNullOrEmpty(callback))
				parameters.Add(new KeyValuePair<string, string>("oauth_callback", callback));
			if (!string.IsNullOrEmpty(verifier))
				parameters.Add(new KeyValuePair<string, string>("oauth_verifier", verifier));

			// RFC 5849 3.4.1.3.2: encode, sort by name then value (byte order), join with '=' and '&'
			List<string> encoded = new List<string>();
			foreach (KeyValuePair<string, string> p in parameters)
			{
				encoded.Add(UrlEncode(p.Key) + "=" + UrlEncode(p.Value));
			}
			encoded.Sort((a, b) =>
			{
				string[] x = a.Split('='), y = b.Split('=');
				int c = string.CompareOrdinal(x[0], y[0]);
				return c != 0 ? c : string.CompareOrdinal(x[1], y[1]);
			});
			normalizedRequestParameters = string.Join("&", encoded);

			// RFC 5849 3.4.1.2: lower-case scheme and host, the port only when not the default
			normalizedUrl = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant();
			if (!url.IsDefaultPort)
				normalizedUrl += ":" + url.Port;
			normalizedUrl += url.AbsolutePath;

			string baseString = httpMethod.ToUpperInvariant() + "&" + UrlEncode(normalizedUrl) + "&" + UrlEncode(normalizedRequestParameters);
			using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(consumerSecret) + "&" + UrlEncode(string.IsNullOrEmpty(tokenSecret) ? "" : tokenSecret))))
			{
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
			}
		}
	}
}
