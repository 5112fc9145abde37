/*
 * Checks Sysinfo's machine description, its feedback upload to a local server provided by
 * ServerFixture, and its image and HTTP helpers. The upload fills the static
 * Sysinfo.ResponseResult from another thread, so the feedback test clears it first and then polls.
 * It then takes the posted body from the server's Feedback list and decrypts it with AES-CBC and
 * zero padding to read the report.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LivenessDetection.WindowsSDK;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit creates one ServerFixture and shares it among all tests in this class.
    /// </summary>
    public class SysinfoTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture m_fixture;

        public SysinfoTests(ServerFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void InfoStringDescribesTheMachine()
        {
            string strInfo = new Sysinfo("Security", "1.2.3").GetInfoString();
            // The trailing commas make each check an exact key and value, not just a prefix.
            Assert.Contains("\"Product\":\"Security\",", strInfo);
            Assert.Contains("\"Product Version\":\"1.2.3\",", strInfo);
            Assert.Contains("\"Operating System\":\"" + Environment.OSVersion.VersionString + "\",", strInfo);
            // Width and height must each start with a nonzero digit, so a 0 size fails.
            Assert.Matches("\"Screen Resolution\":\"[1-9][0-9]*X[1-9][0-9]*\",", strInfo);
            Assert.Matches("\"Phisical Memory\":\"[1-9][0-9]*\\.00 MB\",", strInfo);
            Assert.Contains("\"CPU\":\"", strInfo);
        }

        [Fact]
        public void FeedbackReachesTheServerEncrypted()
        {
            // The field is static, so a value left from an earlier upload is cleared first.
            Sysinfo.ResponseResult = null;
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                // the user chose not to upload
                Sysinfo.uploaddata("Security", "1.2.3", bmp, 4, 1, new[] { 1, 3 }, new[] { 1, 0 }, false,
                    m_fixture.strUrl + "/feedback");
                // A false upload flag must still leave ResponseResult null after a second.
                Thread.Sleep(1000);
                Assert.Null(Sysinfo.ResponseResult);

                Sysinfo.uploaddata("Security", "1.2.3", bmp, 4, 1, new[] { 1, 3 }, new[] { 1, 0 }, true,
                    m_fixture.strUrl + "/feedback");
                // Polls every 100 ms for up to about 10 seconds.
                for (int i = 0; i < 100 && Sysinfo.ResponseResult == null; i++)
                    Thread.Sleep(100);
            }
            Assert.Equal(0, JSON.parse<BasicResult>(Sysinfo.ResponseResult).rtn);

            string strPosted;
            lock (m_fixture.server.Feedback)
            {
                // Single requires exactly one posted body starting with {"data":, so any post from
                // the first, declined call would fail here.
                strPosted = m_fixture.server.Feedback.Single(s => s.StartsWith("{\"data\":"));
            }
            // The group captures the Base64 text between the quotes of the data field.
            string strReport = Decrypt(Regex.Match(strPosted, "^\\{\"data\":\"([^\"]*)\"\\}$").Groups[1].Value);
            Assert.StartsWith("{", strReport);
            Assert.Contains("\"Product\":\"Security\",", strReport);
            Assert.Contains("\"WrongType\":\"time out\",", strReport);
            Assert.Contains("(1):  FACIAL_ACTION_MOUTH_OPEN  ( Current ):  FACIAL_ACTION_EYE_CLOSE", strReport);
            Assert.EndsWith("\"}", strReport);
        }

        // with the key and IV that ThreadChild encrypts with
        private static string Decrypt(string strBase64)
        {
            // A 16-byte UTF-8 key and IV give AES with a 128-bit key.
            RijndaelManaged aes = new RijndaelManaged();
            aes.Key = Encoding.UTF8.GetBytes("AES_KEY_16_BYTES");
            aes.IV = Encoding.UTF8.GetBytes("AES_IV__16_BYTES");
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;
            byte[] arrData = Convert.FromBase64String(strBase64);
            // Zero padding leaves NUL bytes after the text, which TrimEnd removes before the
            // checks.
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(arrData, 0, arrData.Length)).TrimEnd('\0');
        }

        [Fact]
        public void ImagesToBytesAndPlainRequests()
        {
            string strFile = Path.GetTempFileName();
            using (Bitmap bmp = new Bitmap(8, 8))
            {
                // ImageToByte produces JPEG, identified by the 0xFF 0xD8 marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, Sysinfo.ImageToByte(bmp).Take(2));
                bmp.Save(strFile, ImageFormat.Png);
            }
            using (Bitmap bmp = new Bitmap(strFile))
            {
                // A bitmap loaded from a PNG file comes back from BitmapToBytes with the PNG
                // signature bytes.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Sysinfo.BitmapToBytes(bmp).Take(4));
            }

            // A GET with a null body still gets the server's rtn 0.
            Assert.Equal(0, JSON.parse<BasicResult>(Sysinfo.PostDataToServer(m_fixture.strUrl + "/feedback", null, "GET")).rtn);
            // A port from FreePort has no server listening on it, and the failed request returns
            // an empty string.
            Assert.Equal("", Sysinfo.PostDataToServer("http://127.0.0.1:" + ServerFixture.FreePort() + "/feedback", "{}", "POST"));
            // An empty URL also returns an empty string.
            Assert.Equal("", Sysinfo.PostDataToServer("", "{}", "POST"));
        }
    }
}
