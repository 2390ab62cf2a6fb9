using System;
using System.IO;
using System.Net;
using BRANENO.Lib.FlickrEx;
using BRANENO.Lib.OAuth;
using Xunit;

namespace MirageFlickr.Tests
{
    public class FlickrTests
    {
        // CoreFlickr.MinePublic over a made-up catalogue folder, searched as NextAsync does in
        // public mode (keyword, tags "-mirage", the two attribution licences).
        [Fact]
        public void MinePublicChoosesOnlyMatchingPhotos()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string old = Environment.GetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE");
            Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", folder);
            try
            {
                byte[] image = { 1, 2, 3, 4 };
                File.WriteAllBytes(Path.Combine(folder, "boat.jpg"), image);
                File.WriteAllText(Path.Combine(folder, "photos.tsv"),
                    "# id owner name title description tags licence taken commons privacy safety content file\n" +
                    "1\t10@N01\tAnn\tRed boat\tIn the harbour\tsea boat\t4\t2020-05-01\t0\t1\t1\t1\tboat.jpg\n" +
                    "2\t11@N01\tBob\tBoat painted\tA mirage\tboat mirage\t4\t2020-05-02\t0\t1\t1\t1\tboat.jpg\n" +
                    "3\t12@N01\tCid\tBoat, all rights\t\tboat\t0\t2020-05-03\t0\t1\t1\t1\tboat.jpg\n" +
                    "4\t13@N01\tDan\tPrivate boat\t\tboat\t4\t2020-05-04\t0\t5\t1\t1\tboat.jpg\n" +
                    "5\t14@N01\tEve\tTree\t\ttree\t5\t2020-05-05\t0\t1\t1\t1\tboat.jpg\n");

                CoreFlickr flickr = new CoreFlickr("key", "secret", null);
                flickr.OptionSearch.Text = "boat";
                flickr.OptionSearch.Tags = "-mirage";
                for (int i = 0; i < 10; i++)
                {
                    flickr.MinePublic(null);
                    FlickrMineData data = new FlickrMineData();
                    Assert.True(flickr.CopyMineData(data));
                    Assert.Equal("1", data.ID);
                    Assert.Equal("Red boat", data.Title);
                    Assert.Equal("In the harbour", data.Description);
                    Assert.Equal("Ann", data.AuthorName);
                    Assert.Equal("4", data.LicenseCode);
                    Assert.Equal(new DateTime(2020, 5, 1).ToShortDateString(), data.DateTaken);
                    Assert.Equal(image, new WebClient().DownloadData(data.ImageUrl));
                }
                Assert.True(flickr.IsSearchAvailble);

                flickr.OptionSearch.Text = "volcano";
                flickr.MinePublic(null);
                Assert.False(flickr.IsValid);
                Assert.False(flickr.IsSearchAvailble);
                Assert.False(flickr.CopyMineData(new FlickrMineData()));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIRAGEFLICKR_CATALOGUE", old);
                Directory.Delete(folder, true);
            }
        }

        // The worked example of the OAuth Core 1.0 specification (Appendix A.5) with its known
        // base string parts and signature; the callback and verifier are those of RFC 5849 1.2.
        [Fact]
        public void OAuthSignatureMatchesSpecificationExample()
        {
            OAuthBase oAuth = new OAuthBase();
            string url, parameters;
            string sig = oAuth.GenerateSignature(new Uri("http://photos.example.net/photos?file=vacation.jpg&size=original"),
                "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "nnch734d00sl2jdk", "pfkkdhi9sl3r4s00", "GET", "1191242096", "kllo9940pd9333jh",
                string.Empty, string.Empty, OAuthBase.SignatureTypes.HMACSHA1, out url, out parameters);
            Assert.Equal("http://photos.example.net/photos", url);
            Assert.Equal("file=vacation.jpg&oauth_consumer_key=dpf43f3p2l4k3l03&oauth_nonce=kllo9940pd9333jh&oauth_signature_method=HMAC-SHA1&oauth_timestamp=1191242096&oauth_token=nnch734d00sl2jdk&oauth_version=1.0&size=original", parameters);
            Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", sig);
            Assert.Equal("tR3%2BTy81lMeYAr%2FFid0kMTYa%2FWM%3D", oAuth.UrlEncode(sig));

            oAuth.GenerateSignature(new Uri("https://photos.example.net:8443/initiate"), "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "", "", "GET", "137131200", "wIjqoS",
                "http://printer.example.com/ready", "hfdp7dh39dks9884", OAuthBase.SignatureTypes.HMACSHA1, out url, out parameters);
            Assert.Equal("https://photos.example.net:8443/initiate", url);
            Assert.Equal("oauth_callback=http%3A%2F%2Fprinter.example.com%2Fready&oauth_consumer_key=dpf43f3p2l4k3l03&oauth_nonce=wIjqoS&oauth_signature_method=HMAC-SHA1&oauth_timestamp=137131200&oauth_verifier=hfdp7dh39dks9884&oauth_version=1.0", parameters);
        }
    }
}
