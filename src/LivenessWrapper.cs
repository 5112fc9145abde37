/*
 * Runs a liveness session on a worker thread. StartLiveness resets the algorithm and starts
 * ThreadLiveness, which polls every 10 ms. While the static IsStart is true, each poll pulls a
 * frame through the GetImageData delegate and feeds it to LivenessAlgorithm.DetectAction. Changes
 * in the action index or in the time left, and the end of the session, are reported through the
 * LivenessEventHandler. CancelLiveness clears the run flag and waits up to about two seconds for
 * the thread, while ProcessError marks the wrapper not ready so that later starts fail.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LivenessDetection.WindowsSDK
{
    // enum and call backs
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Liveness_Detect_Result
    {
        public int nSessionState; // not start=0, during=1, done=2, error=3
        public int nCurrentActionIndex; // -1 represents not start
        public int nTimeLeftInSec; // begin with 0
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public int[] arrActionType; // action type if in w_liveness
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public int[] arrActionResult; // all result in arrActionType
        /// <summary>
        /// The argument is not read; any value gives index -1, time 0 and two 10-entry arrays, the
        /// sizes the marshalling attributes expect.
        /// </summary>
        public Liveness_Detect_Result(int nDefault)
        {
            nSessionState = 0;
            nCurrentActionIndex = -1;
            nTimeLeftInSec = 0;
            arrActionType = new int[10];
            arrActionResult = new int[10];
        }
    };

    // Callback
    public class LivenessWrapper : IDisposable
    {
        /// <summary>
        /// Event codes passed to the handler; LivenessControlWrapper.OnLivenessEvent switches on
        /// these values.
        /// </summary>
        public const int LivenessEvent_SessionDone = 1;
        public const int LivenessEvent_ActionChange = 2;
        public const int LivenessEvent_TimeChange = 3;

        /// <summary>
        /// Set from LivenessAlgorithm.Init and cleared by ProcessError; while false, StartLiveness
        /// and CancelLiveness return at once and the thread loop stops.
        /// </summary>
        private bool m_bReady;

        private LivenessAlgorithm m_Live;
        private bool m_bAllowRunning= false;
        private Thread m_ThreadLive= null;
        private LivenessEventHandler m_cbEventHandler = null;
        private ErrorCallback m_cbErrorHandler = null;
        private GetImageData m_funcGetImage = null;

        /// <summary>
        /// The last state reported through an event; new frames are compared with it to decide
        /// which events to raise.
        /// </summary>
        private Liveness_Detect_Result m_result = new Liveness_Detect_Result(0);

        public LivenessWrapper(int nMode=1, int nTimeout=10, 
            int nExeMode=0, ErrorCallback func=null, bool bSaveFrame=false, 
            bool bLowAntiHack=false, bool bCheckContinuity=true)
        {
            m_bAllowRunning = false;
            m_ThreadLive = null;
            m_cbEventHandler = null;
            m_cbErrorHandler = func;
            m_funcGetImage = null;

            try
            {
                m_Live = new LivenessAlgorithm();
                // A false result from Init is not reported; it only leaves the wrapper not ready.
                m_bReady = m_Live.Init(nMode, nTimeout, nExeMode, bSaveFrame, bLowAntiHack, bCheckContinuity);
            }
            catch (ThreadAbortException )
            {
            }
            catch(Exception e)
            {
                ProcessError("In LivenessWrapper() " + e.ToString());
            }
        }

        ~LivenessWrapper()
        {
            Dispose();
        }

        /// <summary>
        /// Cancels only while the thread may be running, then releases the algorithm.
        /// </summary>
        public void Dispose()
        { 
            if(m_bAllowRunning)
            {
                CancelLiveness();
                m_bAllowRunning = false;
            }
            if (m_Live != null)
                m_Live.UnInit();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Static, so it gates the worker thread of every instance; while false, the loop only
        /// sleeps and fetches no frames.
        /// </summary>
        public static bool IsStart = false;

        public bool StartLiveness(GetImageData funcGetImage, LivenessEventHandler funcLivenessEvent)
        {
            try
            {
                if (!m_bReady)
                    return false;

                // cancel previous if previous exists
                if (m_ThreadLive != null)
                    CancelLiveness();

                // reset
                m_Live.Reset();

                // A fresh baseline (index -1, time 0), so the first frame with an action index of
                // 0 or more raises an ActionChange event.
                m_result = new Liveness_Detect_Result(0);

                // try get image function
                m_funcGetImage = funcGetImage;
                // call back
                m_cbEventHandler = funcLivenessEvent;

                m_ThreadLive = new Thread(ThreadLiveness);
                // Set before Start, or the new thread could see false and exit at once.
                m_bAllowRunning = true;
                m_ThreadLive.Start();

                return true;
            }
             catch (Exception e)
             {
                 ProcessError("In StartLiveness() " + e.ToString());
                 return false;
             }
        }

        // block util stop (wait Thread to stop, until 2s timeout)
        public void CancelLiveness()
        {
            try
            {
                if (!m_bReady)  // not initilized
                    return;

                m_bAllowRunning = false;

                // wait for threadLive stop
                int nWaitLoop = 200;
                // Up to 200 rounds of a 10 ms Join, about two seconds; after that the thread
                // reference is dropped even if the thread has not finished.
                while (m_ThreadLive != null)
                {
                    nWaitLoop--;

                    // Keeps UI messages flowing while waiting, so a UI-thread caller does not
                    // freeze during the wait.
                    Application.DoEvents();

                    if (m_ThreadLive == null || m_ThreadLive.Join(10))
                        break;

                    if (nWaitLoop <= 0)             // wait 2s, break loop
                        break;
                }

                // clear call backs
                m_cbEventHandler = null;

                // reset thread
                m_ThreadLive = null;
            }
            catch (Exception e)
            {
                ProcessError("In CancelLiveness() " + e.ToString());
            }

            // Runs even after a failure, so any later error is shown in a message box, because
            // StartLiveness does not restore the callback.
            m_cbErrorHandler = null;
        }

        public byte[] GetEncryptData(string strUserContent, ref string strEncryptData)
        {
            return m_Live.GetEncryptData(strUserContent, ref strEncryptData);
        }

        /// <summary>
        /// Returns the first stored image, or null when the algorithm holds none.
        /// </summary>
        public byte[] GetJPGOnly()
        {
            int nCount = 0;
            m_Live.GetImageCount(ref nCount);
            if(nCount > 0)
                return m_Live.GetImageN(0);
            return null;
        }

        //
        // private function
        //

        // process thread
        private void ThreadLiveness(object ParObject)
        {
            try
            {
                byte[] data = null;
                int length = 0;
                int width = 0, height = 0, depth = 0;
                int nRet = 0;

                while (m_bAllowRunning && m_bReady)
                {
                    if (IsStart)
                    {

                        if (m_funcGetImage != null &&
                            m_funcGetImage(ref data, ref length, ref width, ref height, ref depth))
                        {
                            // process frame
                            Liveness_Detect_Result result = new Liveness_Detect_Result();

                            // Any return code other than LIVENESS_OK is turned into the error
                            // state, which ends the loop below.
                            nRet = m_Live.DetectAction(data, length, width, height, depth, ref result);
                            if (nRet != (int)LivenessAlgorithm.LivenessRuntimeCode.LIVENESS_OK)
                                result.nSessionState = (int)LivenessAlgorithm.LivenessSessionStatus.SESSION_STATE_ERROR;

                            // session no longer running?
                            if (result.nSessionState != (int)LivenessAlgorithm.LivenessSessionStatus.SESSION_STATE_DURING)
                            {
                                // Any state other than DURING (done, error, not started) raises
                                // SessionDone once and ends the thread.
                                ProcessEvent(LivenessEvent_SessionDone, result);
                                return;
                            }

                            // state change?
                            if (result.nCurrentActionIndex != m_result.nCurrentActionIndex)
                            {
                                // m_result is updated before the time check below, so on a frame
                                // where the action changes, that check compares the result with
                                // itself and no TimeChange is raised.
                                m_result = result;
                                ProcessEvent(LivenessEvent_ActionChange, result);
                            }

                            // time change?
                            if (result.nTimeLeftInSec != m_result.nTimeLeftInSec)
                            {
                                m_result = result;
                                ProcessEvent(LivenessEvent_TimeChange, result);
                            }
                        }
                    }
                    // Also runs when no frame was available, so polling stays at roughly one pass
                    // every 10 ms.
                    Thread.Sleep(10);
                }
            }
            catch (System.InvalidOperationException)
            {
                // camera error, do nothing
                return;
            }
            catch(Exception e)
            {
                ProcessError("In ThreadLiveness() " + e.ToString());
            }
        }

        /// <summary>
        /// Events go nowhere once CancelLiveness has cleared the handler.
        /// </summary>
        private void ProcessEvent(int nEventType, Liveness_Detect_Result result)
        {
            if (m_cbEventHandler != null)
                m_cbEventHandler(nEventType, ref result);
        }

        /// <summary>
        /// Marks the wrapper not ready before reporting, which also makes the worker loop exit on
        /// its next check.
        /// </summary>
        private void ProcessError(string strError)
        {
            m_bReady = false;

            // error callbac
            if (m_cbErrorHandler != null)
            {
                m_cbErrorHandler(strError);
            }
            else
            {
                MessageBox.Show(strError);
            }
        }
    }
}
