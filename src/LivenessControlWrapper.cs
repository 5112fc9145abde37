/*
 * Links one camera to one liveness session. Camera frames arrive in WebCamCallBack, are copied
 * into a Bitmap, optionally mirrored and centre-cropped, then passed to the preview callback. A
 * copy is also stored as the single pending frame that TryGetImage hands to the liveness thread.
 * The static m_ImageLocker guards that pending frame between the camera thread and the liveness
 * thread. Liveness events come back through OnLivenessEvent and are routed to the caller's
 * callbacks. After a session ends, the caller calls PrepareData with the session state before
 * GetJPG and FullData return anything.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace LivenessDetection.WindowsSDK
{
    public class LivenessControlWrapper : IDisposable
    {
        private CameraWrapper m_cam;
        private LivenessWrapper m_AsyLive;
        /// <summary>
        /// Static, so every instance shares one lock, even though each has its own m_camFrame.
        /// </summary>
        private static readonly object m_ImageLocker = new object();
        /// <summary>
        /// Holds at most one frame: WebCamCallBack replaces it and disposes the old one, and
        /// TryGetImage disposes it and sets it back to null, so each frame reaches the liveness
        /// thread at most once.
        /// </summary>
        private Bitmap m_camFrame = null;
        private int m_nFrameCount;
		/// <summary>
		/// WebCamCallBack forces a GC.Collect each time m_nFrameCount reaches this many frames.
		/// </summary>
		private int m_nFramesForGCCollection = 50;
        /// <summary>
        /// Static and public, so SetFlipCamera on any instance changes mirroring for all of them.
        /// </summary>
        public static bool m_bFlipCamera = true;		// need flip camera for HP/Lenvo

        // cb for callbacks
        private UpdateCameraFrame m_cbUpdateCam = null;
        private UpdateSessionStatus m_cbUpdateSession = null;
        private UpdateActionChange m_cbUpdateAction = null;
        private UpdateTimeChange m_cbUpdateTime = null;
        private CameraError m_cbCameraError = null;
        private ErrorCallback m_cbErrorHandler = null;

        /// <summary>
        /// Filled only by PrepareData, and cleared to null by StartLiveness.
        /// </summary>
        private byte[] m_arrJPG = null;
        private string m_strEncryptData = "";
        public string UserDefinedData { get; set; }
        /// <summary>
        /// Set by SetImageOnly; when true, PrepareData asks for the plain JPEG and m_strEncryptData
        /// stays empty.
        /// </summary>
        private bool m_bNoEncryption = false;

        /// <summary>
        /// All settings except nCameraID go to LivenessWrapper; the camera is only created here and
        /// not started until StartLiveness.
        /// </summary>
        public LivenessControlWrapper(int nCameraID = 0, int nMode = 1, int nTimeout = 10,
                        int nExeMode = 0, ErrorCallback func = null, bool bSaveFrame = false,
                        bool bLowAntiHack=false, bool bCheckContinuity=true)
        {
            m_cbErrorHandler = func;

            m_cam = new CameraWrapper(nCameraID);

            m_AsyLive = new LivenessWrapper(nMode, nTimeout, nExeMode, func, bSaveFrame,
                                            bLowAntiHack, bCheckContinuity);

            UserDefinedData = "";

            m_bCalcFps = false;
        }

        ~LivenessControlWrapper()
        {
            Dispose();
        }
        private int m_nFpsCount = 0;
        private System.Diagnostics.Stopwatch m_sw = new System.Diagnostics.Stopwatch();
        private int m_nLast100FrameTimeInMs;
        /// <summary>
        /// Milliseconds between the first and the hundredth frame handed out by TryGetImage; stays
        /// 0 until EnableFps(true) has run and a full count of 100 frames has passed.
        /// </summary>
        public int Get100FrameTime()
        {
            return m_nLast100FrameTimeInMs;
        }
        private bool m_bCalcFps;

        public void EnableFps(bool bEnable)
        {
            if (bEnable)
            {
                m_nLast100FrameTimeInMs = 0;
                m_bCalcFps = true;
                // A fresh stopwatch and count, so a measurement left over from an earlier run is
                // not mixed in.
                m_sw = new System.Diagnostics.Stopwatch();
                m_nFpsCount = 0;
            }
            else
            {
                m_bCalcFps = false;
            }
        }

        private int m_nWidth = 640;
        private int m_nHeight = 480;
        private float m_fRatio = 0.5f;
        private int m_nFPS = 30;
        /// <summary>
        /// The values are only read by m_cam.Start, so a running camera keeps its size until
        /// StartLiveness or SwitchCamera starts it again.
        /// </summary>
        public void SetCameraSize(int nWidth, int nHeight, int nFPS)
        {
            m_nWidth = nWidth;
            m_nHeight = nHeight;
            m_nFPS = nFPS;
        }

        private bool m_bNeedSubImage = false;
        /// <summary>
        /// A ratio outside (0, 1] turns the centre crop off whatever bNeedSubImage says. WebCamCallBack
        /// keeps the crop at least 4 high and no wider than the frame.
        /// </summary>
        public void SetNeedSubImage(bool bNeedSubImage, float fRatio)
        {
            m_bNeedSubImage = bNeedSubImage;
            m_fRatio = fRatio;
            if (m_fRatio <= 0.0f || m_fRatio > 1.0f)
            {
                m_bNeedSubImage = false;
            }
        }

        /// <summary>
        /// True makes PrepareData use GetJPGOnly in place of GetEncryptData.
        /// </summary>
        public void SetImageOnly(bool bImageOnly)
        {
            m_bNoEncryption = bImageOnly;
        }

        public void SetFlipCamera(bool bFlip)
        {
            m_bFlipCamera = bFlip;
        }

        public void Dispose()
        {
            // The camera is closed before the liveness thread is cancelled, so no new frames
            // arrive while it stops.
            if (m_AsyLive == null || m_cam == null)
                return;

            m_cam.Close();

            m_AsyLive.CancelLiveness();
            m_AsyLive.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The callbacks are stored before the null check, so they are replaced even when the
        /// method returns false.
        /// </summary>
        public bool StartLiveness(UpdateCameraFrame cbCam, UpdateSessionStatus cbResult,
                    UpdateActionChange cbAction, UpdateTimeChange cbTime, CameraError cbCamera )
        {
            // copy callbacks
            m_cbUpdateCam = cbCam;
            m_cbUpdateSession = cbResult;
            m_cbUpdateAction = cbAction;
            m_cbUpdateTime = cbTime;
            m_cbCameraError = cbCamera;

            // Clears the previous session's output so GetJPG and FullData do not return stale
            // data.
            m_strEncryptData = "";
            m_arrJPG = null;

            if (m_AsyLive == null || m_cam == null)
                return false;

            // The liveness thread is started only once the camera has started; if the camera
            // fails, nothing runs and the result is false.
            if (m_cam.Start(WebCamCallBack, m_nWidth, m_nHeight, m_nFPS))
            {
                m_AsyLive.StartLiveness( TryGetImage , OnLivenessEvent);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the liveness thread first, then the camera, and leaves the stored callbacks in
        /// place.
        /// </summary>
        public void CancelLinveness()
        {
            if (m_AsyLive == null || m_cam == null)
                return;

            m_AsyLive.CancelLiveness();
            m_cam.Close();
        }

        // switch camera
        public void SwitchCamera()
        {
            if (m_AsyLive == null || m_cam == null)
                return;

            // stop first and start again
            m_AsyLive.CancelLiveness();
            m_cam.Close();

            // If the new camera fails to start, both the camera and the liveness thread stay
            // stopped and nothing reports it.
            m_cam.SwitchCamera();

            // restore
            if (m_cam.Start(WebCamCallBack, m_nWidth, m_nHeight, m_nFPS))
                m_AsyLive.StartLiveness(TryGetImage, OnLivenessEvent);
        }

        // get camera id
        public int GetCameraID()
        {
            if (m_cam == null)
                return 0;

            return m_cam.GetCameraID();
        }

        /// <summary>
        /// Only nSessionState 2 (done) does anything; any other value leaves m_arrJPG and
        /// m_strEncryptData as they are.
        /// </summary>
        public void PrepareData(int nSessionState)
        {
            if (m_AsyLive == null)
                return;

            if (nSessionState == 2)
            {
                // encrypt data
                if (m_bNoEncryption)
                {
                    m_arrJPG = m_AsyLive.GetJPGOnly();
                }
                else
                {
                    // The encrypted payload comes back through the ref string, while the returned
                    // bytes are the JPEG.
                    m_arrJPG = m_AsyLive.GetEncryptData(UserDefinedData, ref m_strEncryptData);
                }

                // The JPEG is decoded, mirrored when m_bFlipCamera is set, and encoded again; the
                // encode also runs when no flip is done.
                if (m_arrJPG != null)
                {
                    // flip it
                    System.IO.Stream ms = new System.IO.MemoryStream( m_arrJPG );
                    Image img = Image.FromStream(ms);

                    if (m_bFlipCamera)
                    {
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    }

                    ms = new System.IO.MemoryStream();
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    m_arrJPG = ((System.IO.MemoryStream)ms).ToArray();
                    img.Dispose();
                }
            }
        }

        public byte[] GetJPG()
        {
            return m_arrJPG;
        }

        public string FullData()
        {
            return m_strEncryptData;
        }

        //
        // private function
        //
        private void WebCamCallBack(int nID, IntPtr pData)
        {
            try
            {
                int nWidth = 0, nHeight = 0, nChannel = 0, nColorSpace = 0;
                // Width, height and colour space come from the camera; frames in any colour space
                // other than RGB24 are ignored without a callback.
                CameraWrapper.GetInfo(nID, ref nWidth, ref nHeight, ref nChannel, ref nColorSpace);

                // warning: nColorSpace may be 0, means unknown format
                if (nColorSpace == (int)CameraWrapper.CCM_PIXELFORMAT.CCM_PIXELFORMAT_RGB24)
                {
                    // A null buffer in RGB24 mode goes to the camera-error callback and the frame
                    // is dropped.
                    if (pData == IntPtr.Zero)
                    {
                        if (m_cbCameraError != null)
                            m_cbCameraError();
                        return;
                    }

                    // A Bitmap of its own, filled row by row from the camera's buffer (width*3
                    // bytes a row), so the camera may reuse its buffer once this returns.
                    Bitmap bmpFrame = new Bitmap(nWidth, nHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    System.Drawing.Imaging.BitmapData datCam = bmpFrame.LockBits(new Rectangle(0, 0, nWidth, nHeight),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    byte[] arrRow = new byte[3 * nWidth];
                    for (int y = 0; y < nHeight; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(pData + y * arrRow.Length, arrRow, 0, arrRow.Length);
                        System.Runtime.InteropServices.Marshal.Copy(arrRow, 0, datCam.Scan0 + y * datCam.Stride, arrRow.Length);
                    }
                    bmpFrame.UnlockBits(datCam);

                    // Mirrors the frame both for the preview and for the copy stored for the
                    // liveness thread.
                    if(m_bFlipCamera)
                        bmpFrame.RotateFlip(RotateFlipType.RotateNoneFlipX);

                    // gen subimage
                    if (m_bNeedSubImage)
                    {
                        // Example at 640x480 with ratio 0.5: width 320 rounds to 324 and stays
                        // under 640, height 240 becomes 236, and the crop starts at (158, 122).
                        // The width is the multiple of 4 above, the height the multiple of 4
                        // below, with a floor of 4.
                        int nCutWidth = (int)(nWidth * m_fRatio);
                        int nCutHeight = (int)(nHeight * m_fRatio);
                        nCutWidth = Math.Min(nCutWidth - nCutWidth % 4 + 4, nWidth - nWidth % 4);
                        nCutHeight = Math.Max(nCutHeight - nCutHeight % 4 - 4, 4);

                        System.Drawing.Rectangle rcSub = new System.Drawing.Rectangle(
                            (int)((nWidth - nCutWidth) * 0.5),
                            (int)((nHeight - nCutHeight) * 0.5),
                            nCutWidth, nCutHeight);

                        Bitmap subImg = new Bitmap(
                            nCutWidth, nCutHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                        Graphics graph = Graphics.FromImage(subImg);
                        graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        graph.DrawImage(bmpFrame, new System.Drawing.Rectangle(0, 0, nCutWidth, nCutHeight),
                            rcSub, GraphicsUnit.Pixel);
                        graph.Dispose();

                        bmpFrame = subImg;
                    }
                    
                    // If the liveness thread holds the lock for a full second, this frame is not
                    // stored for it but is still sent to the preview.
                    bool bEnter = Monitor.TryEnter(m_ImageLocker, 1000);
                    if (bEnter)
                    {
                        if (m_camFrame != null)
                            m_camFrame.Dispose();

                        // A separate copy, so the Bitmap given to the preview callback and the one
                        // read by TryGetImage are different objects.
                        m_camFrame = new Bitmap(bmpFrame);

                        Monitor.Exit(m_ImageLocker);
                    }

                    if (m_cbUpdateCam != null)
                        m_cbUpdateCam(bmpFrame);

                    // Counts only RGB24 frames that reached this point.
                    m_nFrameCount++;

                    if (m_nFrameCount % m_nFramesForGCCollection == 0)
                    {
                        m_nFrameCount = 0;
                        GC.Collect();
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
                // current invoke with closing/closed handle
                m_cam.Close();
                return;
            }
            catch(Exception e)
            {
                // Any other failure is reported to the error callback if one was given, otherwise
                // shown in a message box; the frame is dropped either way.
                if (m_cbErrorHandler != null)
                    m_cbErrorHandler("In WebCamCallBack " + e.ToString());
                else
                    System.Windows.Forms.MessageBox.Show("In WebCamCallBack " + e.ToString());
                return;
            }
        }

        /// <summary>
        /// Called from LivenessWrapper's worker thread, so every caller callback set in
        /// StartLiveness runs on that thread, not on the UI thread.
        /// </summary>
        private void OnLivenessEvent(int liveevent, ref Liveness_Detect_Result result)
        {
            switch (liveevent)
            {
                case LivenessWrapper.LivenessEvent_SessionDone:
                    if(m_cbUpdateSession != null)
                        m_cbUpdateSession(ref result);
                    break;
                case LivenessWrapper.LivenessEvent_ActionChange:
                    // Passes the action type at the current action index, not the index itself.
                    if (m_cbUpdateAction != null)
                        m_cbUpdateAction(result.arrActionType[result.nCurrentActionIndex]);
                    break;
                case LivenessWrapper.LivenessEvent_TimeChange:
                    if (m_cbUpdateTime != null)
                        m_cbUpdateTime(result.nTimeLeftInSec);
                    break;

            }
        }

        // lock 1s, if failed return
        private bool TryGetImage(ref byte[] buffer, ref int length, ref int nWidth, ref int nHeight, ref int nDepth)
        {
            // Returns false when the lock is not taken within a second or no frame is waiting;
            // LivenessWrapper then tries again on its next loop.
            bool bEnter = Monitor.TryEnter(m_ImageLocker, 1000);
            if (bEnter)
            {
                if (m_camFrame != null)
                {
                    nWidth = m_camFrame.Width;
                    nHeight = m_camFrame.Height;
                    nDepth = 3;

                    // Three bytes a pixel, matching the Format24bppRgb data read below.
                    length = nWidth * nHeight * 3;

                    // must new a buffer since buffer will be freed after calling
                    buffer = new byte[length];

                    // The stored frame was already mirrored in WebCamCallBack, so this second flip
                    // gives the liveness algorithm the camera's own orientation.
                    if(m_bFlipCamera)
                        m_camFrame.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    System.Drawing.Imaging.BitmapData dat = m_camFrame.LockBits(new Rectangle(0, 0, nWidth, nHeight),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    System.Runtime.InteropServices.Marshal.Copy(dat.Scan0, buffer, 0, nWidth * nHeight * 3);
                    m_camFrame.UnlockBits(dat);

                    // Consumes the frame, so the next call returns false until the camera delivers
                    // another.
                    m_camFrame.Dispose();
                    m_camFrame = null;

                    if (m_bCalcFps)
                    {
                        m_nFpsCount++;
                        // The first frame starts the clock and the hundredth stops it, so the
                        // stored time spans 99 frame intervals; the count then restarts at 0.
                        if (m_nFpsCount == 1)
                        {
                            m_sw.Reset();
                            m_sw.Start();
                        }
                        else if (m_nFpsCount == 100)
                        {
                            m_sw.Stop();
                            m_nLast100FrameTimeInMs = (int)m_sw.ElapsedMilliseconds;
                            m_nFpsCount = 0;
                        }
                    }
                }
                else
                {
                    bEnter = false;
                }
                Monitor.Exit(m_ImageLocker);
            }
            return bEnter;
        }
    }
}
