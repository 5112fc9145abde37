using System;
using System.IO;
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
            if (!bStarted || !evDone.WaitOne(15000))
            {
                Console.WriteLine("no session: is CAMERA_FRAMES set?");
                wrapper.Dispose();
                return 1;
            }
            Console.WriteLine("session state: " + nState + (nState == 2 ? " (DONE)" : ""));

            wrapper.PrepareData(nState);
            if (wrapper.GetJPG() != null)
            {
                File.WriteAllBytes("liveness.jpg", wrapper.GetJPG());
                Console.WriteLine("liveness.jpg written, FullData length " + wrapper.FullData().Length);
            }
            wrapper.Dispose();
            return nState == 2 ? 0 : 1;
        }
    }
}
