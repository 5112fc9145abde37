/*
 * Calls SaaSinterface's cloud functions against the SaaSServer Server, which ServerFixture starts
 * in this process on a free loopback port. The tests check the functions' return values and the
 * verdicts that the server's pixel similarity gives for drawn photos. xUnit builds one
 * ServerFixture for the whole class and hands it to each CloudTests instance, so users, sessions
 * and repository entries stored by one test remain for the others. Each test therefore keeps its
 * own names. The server counts two images as the same person at a similarity of 90 or more, so
 * equal drawings pass and ovals that share no columns fail.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LivenessDetection.WindowsSDK;
using LivenessDetection.WindowsSDK.SaaSServer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in server, in this process on a free loopback port.
    /// </summary>
    public class ServerFixture
    {
        public readonly Server server = new Server();
        public readonly string strUrl;

        public ServerFixture()
        {
            int nPort = FreePort();
            server.Start(nPort);
            strUrl = "http://127.0.0.1:" + nPort;
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS choose a free loopback port. The listener stops at once
            // so that the port can go to the server's HttpListener or, in
            // ServiceFailuresReturnFalse, stay without any listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }
    }

    public class CloudTests : IClassFixture<ServerFixture>
    {
        private readonly string m_strUrl;

        public CloudTests(ServerFixture fixture)
        {
            m_strUrl = fixture.strUrl;
        }

        /// <summary>
        /// A drawn photo: a light oval on a dark ground, at x, as a JPEG.
        /// </summary>
        public static byte[] Photo(int x)
        {
            // The image is 64x64 and the oval is 24 wide, so Photo(x) is white over columns x to
            // x+24. Photo(4) covers 4..28 and Photo(36) covers 36..60, and the two never meet.
            using (Bitmap bmp = new Bitmap(64, 64))
            using (Graphics graph = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                graph.Clear(Color.Black);
                graph.FillEllipse(Brushes.White, x, 8, 24, 48);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        [Fact]
        public void UploadImageThenCheckUserID()
        {
            Assert.True(SaaSinterface.UploadImage(m_strUrl, "alice", Photo(4), "testid", "testid"));
            Assert.True(SaaSinterface.CheckUserID(m_strUrl, "alice"));
            Assert.False(SaaSinterface.CheckUserID(m_strUrl, "nobody"));
            Assert.False(SaaSinterface.CheckUserID(m_strUrl, ""));
        }

        [Fact]
        public void CompareImageWithTheUser()
        {
            Assert.True(SaaSinterface.UploadImage(m_strUrl, "bob", Photo(4), "testid", "testid"));
            CompareResult cr = new CompareResult();
            Assert.True(SaaSinterface.CompareImage(m_strUrl, "bob", Photo(4), ref cr));
            // The same drawing gives the same grey square on the server, so the mean difference is
            // 0 and the similarity 100.
            Assert.True(cr.pair_verify_similarity >= 90);
            Assert.False(SaaSinterface.CompareImage(m_strUrl, "bob", Photo(36), ref cr));
            // A different person is not a failed call: rtn stays 0 and only pair_verify_result
            // turns to 1.
            Assert.Equal(0, cr.rtn);
            Assert.Equal(1, cr.pair_verify_result);
        }

        [Fact]
        public void CompareDLBOfASessionPackage()
        {
            string strFolder = LivenessTests.DrawFrames(LivenessTests.ChangingFrames);
            Environment.SetEnvironmentVariable("CAMERA_FRAMES", strFolder);
            LivenessWrapper.IsStart = true;
            ManualResetEvent evDone = new ManualResetEvent(false);
            string strErrors = "";
            using (LivenessControlWrapper wrapper = new LivenessControlWrapper(0, 1, 10, 0, e => strErrors += e))
            {
                wrapper.SetCameraSize(64, 48, 30);
                Assert.True(wrapper.StartLiveness(bmp => { }, (ref Liveness_Detect_Result r) => evDone.Set(), a => { }, t => { }, () => { }));
                Assert.True(evDone.WaitOne(15000));
                // 2 is the value of SESSION_STATE_DONE, passed here as the session's state.
                wrapper.PrepareData(2);

                Assert.True(SaaSinterface.UploadImage(m_strUrl, "carol", File.ReadAllBytes(Directory.GetFiles(strFolder)[0]), "testid", "testid"));
                double dblLikeness = 0;
                SaaSinterface.CompareDLB(m_strUrl, "carol", wrapper.FullData(), ref dblLikeness, "testid", "testid");
                // Only that a likeness came back is checked, not the verdict. The server takes the
                // best similarity over the package's JPEGs against carol's image.
                Assert.True(dblLikeness > 0);
            }
            Assert.Equal("", strErrors);
        }

        [Fact]
        public void UploadUserInfoThenCompareImageNewInterface()
        {
            UpdateUserInfoResult res = new UpdateUserInfoResult();
            Assert.True(SaaSinterface.UploadUserInfo(m_strUrl, "session-1", Photo(4), 1, ref res));
            double dblLikeness = 0;
            Assert.True(SaaSinterface.CompareImageNewInterface(m_strUrl, "session-1", Photo(4), ref dblLikeness));
            Assert.True(dblLikeness >= 90);
            Assert.False(SaaSinterface.CompareImageNewInterface(m_strUrl, "session-1", Photo(36), ref dblLikeness));
            // The server answers an unknown session with a failure whose rtn is -1. The test
            // expects that as false, with the likeness set back to 0.
            Assert.False(SaaSinterface.CompareImageNewInterface(m_strUrl, "no-session", Photo(4), ref dblLikeness));
            Assert.Equal(0.0, dblLikeness);
        }

        [Fact]
        public void CompareFacePairTellsSameFromOther()
        {
            CompareResult cr = new CompareResult();
            Assert.True(SaaSinterface.CompareFacePair(m_strUrl, Photo(4), Photo(4), ref cr, "testid", "testid"));
            Assert.False(SaaSinterface.CompareFacePair(m_strUrl, Photo(4), Photo(36), ref cr, "testid", "testid"));
            Assert.Equal(1, cr.pair_verify_result);
        }

        [Fact]
        public void RepositoryRetrieval()
        {
            // The stored ovals cover 0..24, 20..44 and 40..64, and the query covers 38..62. Right
            // almost equals the query, middle shares columns 38..44, and left shares none, which
            // gives the expected order.
            Assert.True(SaaSinterface.UploadToRepo(m_strUrl, "testid", "testid", "left", Photo(0)));
            Assert.True(SaaSinterface.UploadToRepo(m_strUrl, "testid", "testid", "middle", Photo(20)));
            Assert.True(SaaSinterface.UploadToRepo(m_strUrl, "testid", "testid", "right", Photo(40)));
            QueryRepo1vNResult res = new QueryRepo1vNResult();
            Assert.True(SaaSinterface.Retrieval(m_strUrl, "testid", "testid", Photo(38), ref res));
            // The server sorts by similarity and keeps return_topk_face entries, so this exact
            // list of three needs that option to be at least 3.
            Assert.Equal(new[] { "right", "middle", "left" }, res.repo_result.Select(r => r.user_id));
            Assert.True(res.repo_result[0].is_same_person);
            Assert.False(res.repo_result[2].is_same_person);
        }

        [Fact]
        public void ReNormalizeMapsScoresOnItsTables()
        {
            // the default table: 60 stays 60, 70 lies 4/9 of the way from 90 to 95
            Assert.Equal(60.0, SaaSinterface.ReNormalize(60, null, null), 6);
            Assert.Equal(90.0 + 5.0 * 4 / 9, SaaSinterface.ReNormalize(70, null, null), 6);
            Assert.Equal(0.0, SaaSinterface.ReNormalize(-5, null, null));
            Assert.Equal(100.0, SaaSinterface.ReNormalize(120, null, null));

            // the caller's own tables, and a score past their last input
            double[] arrRange = { 0, 50 }, arrScores = { 0, 80 };
            // 25 is halfway along 0..50, so the result is halfway along 0..80.
            Assert.Equal(40.0, SaaSinterface.ReNormalize(25, arrRange, arrScores), 6);
            Assert.Equal(0.0, SaaSinterface.ReNormalize(60, arrRange, arrScores));
            // tables of unequal length fall back to the default one
            Assert.Equal(60.0, SaaSinterface.ReNormalize(60, arrRange, new double[] { 0 }), 6);
        }

        [Fact]
        public void ServiceFailuresReturnFalse()
        {
            // Nothing listens on a port that was just found free, so each call fails to connect.
            string strNoServer = "http://127.0.0.1:" + ServerFixture.FreePort();
            Assert.False(SaaSinterface.UploadImage(strNoServer, "dave", Photo(4), "testid", "testid"));
            double dblLikeness = 1;
            Assert.False(SaaSinterface.CompareDLB(strNoServer, "dave", "", ref dblLikeness, "testid", "testid"));
            // The failed call still sets the likeness from 1 to 0.
            Assert.Equal(0.0, dblLikeness);

            // an image that does not decode, and an unknown user
            Assert.False(SaaSinterface.UploadImage(m_strUrl, "dave", new byte[] { 1, 2, 3 }, "testid", "testid"));
            CompareResult cr = new CompareResult();
            // dave was never stored. The server greys an uploaded image before keeping it, and the
            // bytes 1, 2, 3 do not decode. This comparison therefore meets an unknown user, which
            // the server answers with rtn -1.
            Assert.False(SaaSinterface.CompareImage(m_strUrl, "dave", Photo(4), ref cr));
            Assert.NotEqual(0, cr.rtn);
        }
    }
}
