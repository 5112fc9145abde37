/*
 * Runs one liveness session on camera 0 and blocks until the result callback reports the session
 * state. It then saves the session's JPEG. When the first argument gives the cloud service's URL
 * and the session finished, it uploads the first file of the first CAMERA_FRAMES folder as the
 * user's image and compares the session's FullData against that image. The exit code is 0 only for
 * a session that ended in state 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LivenessDetection.WindowsSDK;

namespace Example
{
    /// <summary>
    /// A liveness session on camera 0 of CAMERA_FRAMES, as a calling program runs one.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Written by the result callback before it sets evDone, so the main thread reads it
            // only after WaitOne has returned true.
            int nState = -1;
            ManualResetEvent evDone = new ManualResetEvent(false);

            LivenessControlWrapper wrapper = new LivenessControlWrapper(0, 2, 10, 0, strError => Console.WriteLine("error: " + strError));
            wrapper.SetCameraSize(320, 240, 15);
            wrapper.UserDefinedData = "example";
            LivenessWrapper.IsStart = true;

            bool bStarted = wrapper.StartLiveness(bmp => { },
                (ref Liveness_Detect_Result result) => { nState = result.nSessionState; evDone.Set(); },
                nAction => Console.WriteLine("action: " + nAction),
                nTime => Console.WriteLine("seconds left: " + nTime),
                () => Console.WriteLine("camera error"));
            // A session that does not start, or that gives no result within 15000 ms, ends the
            // program with exit code 1.
            if (!bStarted || !evDone.WaitOne(15000))
            {
                Console.WriteLine("no session: is CAMERA_FRAMES set?");
                wrapper.Dispose();
                return 1;
            }
            // State 2 is SESSION_STATE_DONE among the engine's session states.
            Console.WriteLine("session state: " + nState + (nState == 2 ? " (DONE)" : ""));

            // PrepareData gets the session state before GetJPG or FullData is read.
            wrapper.PrepareData(nState);
            if (wrapper.GetJPG() != null)
            {
                File.WriteAllBytes("liveness.jpg", wrapper.GetJPG());
                Console.WriteLine("liveness.jpg written, FullData length " + wrapper.FullData().Length);
            }

            // with the cloud service's URL: a camera frame as the user's database image, the session against it
            if (args.Length > 0 && nState == 2)
            {
                string strFrame = Directory.GetFiles(Environment.GetEnvironmentVariable("CAMERA_FRAMES").Split(Path.PathSeparator)[0]).OrderBy(f => f).First();
                double dblLikeness = 0;
                bool bUploaded = SaaSinterface.UploadImage(args[0], "example-user", File.ReadAllBytes(strFrame), "testid", "testid");
                bool bSame = SaaSinterface.CompareDLB(args[0], "example-user", wrapper.FullData(), ref dblLikeness, "testid", "testid");
                Console.WriteLine("uploaded: " + bUploaded + ", same person: " + bSame + ", likeness: " + dblLikeness.ToString("0.0"));
            }
            wrapper.Dispose();
            return nState == 2 ? 0 : 1;
        }
    }
}
