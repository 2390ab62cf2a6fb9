/*
 * Checks that OAuthBase builds the normalized URL, the name-sorted parameter string and the
 * HMAC-SHA1 signature of two published OAuth examples, one with a token and one with a callback
 * and a verifier instead.
 */
using System;
using BRANENO.Lib.OAuth;
using Xunit;

namespace MirageFlickr.Tests
{
    public class FlickrTests
    {
        // The worked example of the OAuth Core 1.0 specification (Appendix A.5) with its known
        // base string parts and signature; the callback and verifier are those of RFC 5849 1.2.
        [Fact]
        public void OAuthSignatureMatchesSpecificationExample()
        {
            OAuthBase oAuth = new OAuthBase();
            string url, parameters;
            // GenerateSignature returns the Base64 signature and hands back, through the two out
            // parameters, what went into the base string: the URL with its query removed, and the
            // parameter string with the query's own parameters merged in and all of them sorted by
            // name.
            string sig = oAuth.GenerateSignature(new Uri("http://photos.example.net/photos?file=vacation.jpg&size=original"),
                "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "nnpp935s01sl7vtp", "pfkkdhi9sl3r4s00", "GET", "1191242096", "kllo9940pd9333jh",
                string.Empty, string.Empty, OAuthBase.SignatureTypes.HMACSHA1, out url, out parameters);
            // The query is dropped from the URL, and the default port 80 does not appear.
            Assert.Equal("http://photos.example.net/photos", url);
            Assert.Equal("file=vacation.jpg&oauth_consumer_key=dpf43f3p2l4k3l03&oauth_nonce=kllo9940pd9333jh&oauth_signature_method=HMAC-SHA1&oauth_timestamp=1191242096&oauth_token=nnpp935s01sl7vtp&oauth_version=1.0&size=original", parameters);
            Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", sig);
            // UrlEncode writes upper-case percent escapes, so '+' becomes %2B, '/' becomes %2F and
            // '=' becomes %3D.
            Assert.Equal("tR3%2BTy81lMeYAr%2FFid0kMTYa%2FWM%3D", oAuth.UrlEncode(sig));

            // An empty token and token secret leave oauth_token out of the parameters, and the
            // non-default port 8443 stays in the URL.
            oAuth.GenerateSignature(new Uri("https://photos.example.net:8443/initiate"), "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "", "", "GET", "137131200", "wIjqoS",
                "http://printer.example.com/ready", "hfdp7dh39dks9884", OAuthBase.SignatureTypes.HMACSHA1, out url, out parameters);
            Assert.Equal("https://photos.example.net:8443/initiate", url);
            // Inside the parameter string the callback URL is percent-encoded, and oauth_verifier
            // sorts between oauth_timestamp and oauth_version.
            Assert.Equal("oauth_callback=http%3A%2F%2Fprinter.example.com%2Fready&oauth_consumer_key=dpf43f3p2l4k3l03&oauth_nonce=wIjqoS&oauth_signature_method=HMAC-SHA1&oauth_timestamp=137131200&oauth_verifier=hfdp7dh39dks9884&oauth_version=1.0", parameters);
        }
    }
}
