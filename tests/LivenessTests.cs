/*
 * Drives the liveness wrappers end to end, either with frames drawn into temporary PNG folders or
 * with byte buffers that the test supplies itself. The folder paths reach the wrapper through the
 * CAMERA_FRAMES environment variable, set just before it is built. For LivenessControlWrapper,
 * tests go through NewWrapper, then Start or RunToEnd. The session callbacks record state,
 * actions, countdown, frame sizes and the left pixel colour into a Session, and tests wait on its
 * events before asserting. LivenessWrapper tests use OwnFrames with RunOwn instead. Errors from
 * both wrappers collect in one list, which several tests require to stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LivenessDetection.WindowsSDK;
using Xunit;

// the camera setting, LivenessWrapper.IsStart and the mirroring are shared by the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LivenessTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with an empty
        /// list; its Add is passed as the error callback to both wrapper types.
        /// </summary>
        private readonly List<string> m_lstErrors = new List<string>();

        public LivenessTests()
        {
            // These are static settings, and a test may change flipping through SetFlipCamera, so
            // every test sets them again instead of inheriting the previous test's values.
            LivenessWrapper.IsStart = true;
            LivenessControlWrapper.m_bFlipCamera = true;
        }

        /// <summary>
        /// A folder of frames, each one colour on its left half and another on its right half.
        /// </summary>
        public static string DrawFrames(params Color[][] arrFrames)
        {
            // A GUID in "N" form gives every call its own folder, so frames from different calls
            // never mix.
            string strFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            // Called with no arrays, this leaves an empty folder, which
            // CameraFailuresReachTheCallbacks fills with its own file.
            for (int i = 0; i < arrFrames.Length; i++)
            {
                // The 64 by 48 size matches the SetCameraSize call in NewWrapper.
                using (Bitmap bmp = new Bitmap(64, 48))
                using (Graphics graph = Graphics.FromImage(bmp))
                using (Brush brushLeft = new SolidBrush(arrFrames[i][0]))
                using (Brush brushRight = new SolidBrush(arrFrames[i][arrFrames[i].Length - 1]))
                {
                    graph.FillRectangle(brushLeft, 0, 0, 32, 48);
                    graph.FillRectangle(brushRight, 32, 0, 32, 48);
                    bmp.Save(Path.Combine(strFolder, "frame" + i + ".png"), ImageFormat.Png);
                }
            }
            return strFolder;
        }

        /// <summary>
        /// Three different solid colours, so each frame differs from the one before it.
        /// </summary>
        public static readonly Color[][] ChangingFrames = { new[] { Color.Red }, new[] { Color.Blue }, new[] { Color.White } };

        /// <summary>
        /// Filled by the callbacks that Start wires up; evDone is set by the result callback,
        /// evFrame by either the frame or the camera-error callback.
        /// </summary>
        private class Session
        {
            /// <summary>
            /// Stays at -1 until a result arrives, so a missing result never looks like a real
            /// state.
            /// </summary>
            public int nState = -1;
            public List<int> lstActions = new List<int>();
            public List<int> lstTimes = new List<int>();
            /// <summary>
            /// Written together with colorLeft under a lock on the session.
            /// </summary>
            public List<Size> lstFrameSizes = new List<Size>();
            public Color colorLeft;
            public int nCameraErrors;
            public ManualResetEvent evDone = new ManualResetEvent(false);
            /// <summary>
            /// The camera-error callback sets this too, so waits on it also end when frames cannot
            /// be read.
            /// </summary>
            public ManualResetEvent evFrame = new ManualResetEvent(false);
        }

        private LivenessControlWrapper NewWrapper(int nMode, int nTimeout, params string[] arrFolders)
        {
            // The folders are joined with the platform path separator, and SwitchCamera moves from
            // one to the next in this order.
            Environment.SetEnvironmentVariable("CAMERA_FRAMES", string.Join(Path.PathSeparator.ToString(), arrFolders));
            LivenessControlWrapper wrapper = new LivenessControlWrapper(0, nMode, nTimeout, 0, m_lstErrors.Add);
            // Requests the 64 by 48 size that DrawFrames draws.
            wrapper.SetCameraSize(64, 48, 30);
            return wrapper;
        }

        private Session Start(LivenessControlWrapper wrapper)
        {
            Session session = new Session();
            // The five callbacks, in order, take the frame, the result, each action, each
            // countdown value and each camera error.
            bool bStarted = wrapper.StartLiveness(
                bmp => { lock (session) { session.lstFrameSizes.Add(bmp.Size); session.colorLeft = bmp.GetPixel(0, 0); } session.evFrame.Set(); },
                (ref Liveness_Detect_Result result) => { session.nState = result.nSessionState; session.evDone.Set(); },
                nAction => session.lstActions.Add(nAction),
                nTime => session.lstTimes.Add(nTime),
                () => { session.nCameraErrors++; session.evFrame.Set(); });
            Assert.True(bStarted);
            return session;
        }

        private Session RunToEnd(LivenessControlWrapper wrapper)
        {
            Session session = Start(wrapper);
            // Fails the test if no result arrives within 15 seconds instead of hanging.
            Assert.True(session.evDone.WaitOne(15000), "the session did not end");
            return session;
        }

        [Fact]
        public void ChangingFramesEndDone_StillFramesTimeOut()
        {
            using (LivenessControlWrapper wrapper = NewWrapper(2, 10, DrawFrames(ChangingFrames)))
            {
                Session session = RunToEnd(wrapper);
                Assert.Equal(2, session.nState);
                Assert.Equal(1, session.lstActions.First());      // mouth open comes first
                Assert.Contains(new Size(64, 48), session.lstFrameSizes);
            }
            // A single green frame never changes, so this session runs out its two seconds and
            // ends in state 4, not 2.
            using (LivenessControlWrapper wrapper = NewWrapper(1, 2, DrawFrames(new[] { Color.Green })))
            {
                Session session = RunToEnd(wrapper);
                Assert.Equal(4, session.nState);
                Assert.Equal(new[] { 1 }, session.lstTimes);       // the seconds left, once they change
            }
            // Covers both sessions, since they report to the same list.
            Assert.Empty(m_lstErrors);
        }

        [Fact]
        public void CameraFramesAreMirroredAndCropped()
        {
            // Red on the left and blue on the right, so the colour at pixel (0, 0) shows whether
            // the frame was mirrored.
            string strFolder = DrawFrames(new[] { Color.Red, Color.Blue });
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, strFolder))
            {
                // mirrored: the right half's colour comes first
                Session session = Start(wrapper);
                Assert.True(session.evFrame.WaitOne(5000));
                wrapper.CancelLinveness();
                // The constructor turned flipping on, so the blue right half lands at x = 0.
                Assert.Equal(Color.Blue.ToArgb(), session.colorLeft.ToArgb());

                // cancelled: no more frames
                int nFrames = session.lstFrameSizes.Count;
                // Gives a frame that slipped past the cancel time to arrive before counting again.
                Thread.Sleep(200);
                Assert.Equal(nFrames, session.lstFrameSizes.Count);

                // a ratio of 0.5 cuts the centre: 32 + 4 wide, 24 - 4 high
                wrapper.SetFlipCamera(false);
                wrapper.SetNeedSubImage(true, 0.5f);
                // A new Session, so lstFrameSizes[0] is this run's first frame.
                session = Start(wrapper);
                Assert.True(session.evFrame.WaitOne(5000));
                wrapper.CancelLinveness();
                Assert.Equal(new Size(36, 20), session.lstFrameSizes[0]);
                // Centred, the 36-wide cut starts at x = (64 - 36) / 2 = 14, inside the red half
                // spanning 0 to 31.
                Assert.Equal(Color.Red.ToArgb(), session.colorLeft.ToArgb());

                // a ratio outside (0, 1] turns the cut off
                wrapper.SetNeedSubImage(true, 1.5f);
                session = Start(wrapper);
                Assert.True(session.evFrame.WaitOne(5000));
                wrapper.CancelLinveness();
                // With the cut off, frames keep the full 64 by 48 camera size.
                Assert.Equal(new Size(64, 48), session.lstFrameSizes[0]);
            }
        }

        [Fact]
        public void CameraFailuresReachTheCallbacks()
        {
            // an unreadable frame reaches cbCamera
            string strFolder = DrawFrames();
            // The folder is empty, so this text file named as a PNG is the only frame offered.
            File.WriteAllText(Path.Combine(strFolder, "frame.png"), "no image");
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, strFolder))
            {
                Session session = Start(wrapper);
                // Set here by the camera-error callback, since no valid frame reaches the frame
                // callback.
                Assert.True(session.evFrame.WaitOne(5000));
                wrapper.CancelLinveness();
                Assert.True(session.nCameraErrors > 0);
            }

            // an exception in the caller's frame callback reaches the ErrorCallback, not a MessageBox
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, DrawFrames(ChangingFrames)))
            {
                ManualResetEvent evError = new ManualResetEvent(false);
                // The event is set before the throw, so the wait below knows the callback ran at
                // least once.
                wrapper.StartLiveness(bmp => { evError.Set(); throw new ArgumentException("drawing failed"); },
                    (ref Liveness_Detect_Result r) => { }, a => { }, t => { }, () => { });
                Assert.True(evError.WaitOne(5000));
                wrapper.CancelLinveness();
                // The wrapper's message carries this prefix, and it is the first error logged.
                Assert.Contains("In WebCamCallBack", m_lstErrors.First());
            }
        }

        [Fact]
        public void SwitchCameraMovesToTheNextFolder()
        {
            // Two folders count as cameras 0 and 1.
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, DrawFrames(ChangingFrames), DrawFrames(ChangingFrames)))
            {
                Start(wrapper);
                Assert.Equal(0, wrapper.GetCameraID());
                wrapper.SwitchCamera();
                Assert.Equal(1, wrapper.GetCameraID());
                // Switching past the last camera wraps back to camera 0.
                wrapper.SwitchCamera();
                Assert.Equal(0, wrapper.GetCameraID());
            }
        }

        [Fact]
        public void PrepareDataGivesJpegAndPackage()
        {
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, DrawFrames(ChangingFrames)))
            {
                // The package checked below must carry this text.
                wrapper.UserDefinedData = "customer-42";
                Assert.Equal(2, RunToEnd(wrapper).nState);

                wrapper.PrepareData(2);
                byte[] arrJpg = wrapper.GetJPG();
                // 0xFF 0xD8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, arrJpg.Take(2));
                // FullData is Base64 of UTF-8 text.
                string strPackage = Encoding.UTF8.GetString(Convert.FromBase64String(wrapper.FullData()));
                Assert.Contains("customer-42", strPackage);

                // any state but done changes nothing
                wrapper.PrepareData(3);
                // Assert.Same compares references, so even a rebuilt array with the same bytes
                // would fail.
                Assert.Same(arrJpg, wrapper.GetJPG());
            }
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, DrawFrames(ChangingFrames)))
            {
                // With image only, the JPEG is still produced but FullData stays empty.
                wrapper.SetImageOnly(true);
                RunToEnd(wrapper);
                wrapper.PrepareData(2);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, wrapper.GetJPG().Take(2));
                Assert.Equal("", wrapper.FullData());
            }
        }

        [Fact]
        public void FrameTimeOf100Frames()
        {
            using (LivenessControlWrapper wrapper = NewWrapper(1, 10, DrawFrames(new[] { Color.Green })))
            {
                // Replaces the 30 passed in NewWrapper.
                wrapper.SetCameraSize(64, 48, 100);
                wrapper.EnableFps(true);
                Start(wrapper);
                // Polls every 100 ms for up to about 10 seconds, stopping as soon as a value is
                // reported.
                for (int i = 0; i < 100 && wrapper.Get100FrameTime() == 0; i++)
                    Thread.Sleep(100);
                Assert.True(wrapper.Get100FrameTime() > 0);
            }
        }

        // the caller's own frames: a mean difference of 200 between the two
        private static GetImageData OwnFrames(int nShortBy = 0)
        {
            // Captured by this delegate alone, so each OwnFrames call starts its own alternation
            // at 0.
            int nCall = 0;
            return (ref byte[] buffer, ref int length, ref int nWidth, ref int nHeight, ref int nDepth) =>
            {
                nWidth = 8;
                nHeight = 8;
                nDepth = 3;
                // 8 * 8 * 3 = 192 bytes; nShortBy = 1 gives 191, one less than the reported width,
                // height and depth call for.
                length = 8 * 8 * 3 - nShortBy;
                // (nCall++ % 2) * 200 fills call 0 with 0s, call 1 with 200s, call 2 with 0s, and
                // so on.
                buffer = Enumerable.Repeat((byte)(nCall++ % 2 * 200), length).ToArray();
                return true;
            };
        }

        private static int RunOwn(LivenessWrapper wrapper, GetImageData funcFrames)
        {
            int nState = -1;
            ManualResetEvent evDone = new ManualResetEvent(false);
            Assert.True(wrapper.StartLiveness(funcFrames, (int nEvent, ref Liveness_Detect_Result result) =>
            {
                // Only the session-done event records a state; every other event is ignored.
                if (nEvent == LivenessWrapper.LivenessEvent_SessionDone)
                {
                    nState = result.nSessionState;
                    evDone.Set();
                }
            }));
            // Fails the test after 10 seconds without a session-done event.
            Assert.True(evDone.WaitOne(10000), "the session did not end");
            return nState;
        }

        [Fact]
        public void OwnFramesDriveASession()
        {
            LivenessWrapper wrapper = new LivenessWrapper(3, 10, 0, m_lstErrors.Add);
            // Alternating all-0 and all-200 frames end the session in state 2.
            Assert.Equal(2, RunOwn(wrapper, OwnFrames()));

            Assert.Equal(new byte[] { 0xFF, 0xD8 }, wrapper.GetJPGOnly().Take(2));
            string strPackage = "";
            // Fills strPackage by reference; the tag "own" must appear in its decoded text.
            Assert.NotNull(wrapper.GetEncryptData("own", ref strPackage));
            Assert.Contains("own", Encoding.UTF8.GetString(Convert.FromBase64String(strPackage)));
            // Disposed before the errors are checked.
            wrapper.Dispose();
            Assert.Empty(m_lstErrors);

            // a session cancelled at once takes no frame after the cancel
            int nFrames = 0;
            wrapper = new LivenessWrapper(1, 10, 0, m_lstErrors.Add);
            // The source only counts calls and returns false, and no result callback is given.
            wrapper.StartLiveness((ref byte[] b, ref int l, ref int w, ref int h, ref int d) => { nFrames++; return false; }, null);
            wrapper.CancelLiveness();
            int nAtCancel = nFrames;
            Thread.Sleep(200);
            // The count taken at cancel time must still hold 200 ms later.
            Assert.Equal(nAtCancel, nFrames);
        }

        [Fact]
        public void FailuresOfEngineAndFrames()
        {
            // an engine that fails Init
            Assert.False(new LivenessWrapper(11, 10, 0, m_lstErrors.Add).StartLiveness(OwnFrames(), null));

            // a frame the engine refuses ends the session in the error state
            LivenessWrapper wrapper = new LivenessWrapper(1, 10, 0, m_lstErrors.Add);
            // Frames one byte short of their stated size end the session in state 3.
            Assert.Equal(3, RunOwn(wrapper, OwnFrames(1)));
            wrapper.Dispose();

            // an exception in the caller's frame source reaches the ErrorCallback
            wrapper = new LivenessWrapper(1, 10, 0, m_lstErrors.Add);
            wrapper.StartLiveness((ref byte[] b, ref int l, ref int w, ref int h, ref int d) => { throw new IOException("no frame"); }, null);
            // Polls for up to about 5 seconds until the error list gets its first entry.
            for (int i = 0; i < 50 && m_lstErrors.Count == 0; i++)
                Thread.Sleep(100);
            // Joining the entries finds the message wherever it sits in the list.
            Assert.Contains("no frame", string.Join("", m_lstErrors));
        }
    }
}
