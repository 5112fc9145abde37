// Stand-in for the native liveness engine, which cannot be had here. It asks its actions in turn and
// passes one when a frame differs clearly from the frame that began it (mean absolute difference over
// the pixels), keeping the passing frame as a JPEG. Only the members LivenessWrapper calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace LivenessDetection.WindowsSDK
{
    public class LivenessAlgorithm
    {
        public enum LivenessRuntimeCode
        {
            LIVENESS_OK = 0,
            LIVENESS_ERROR_INVALID_INPUT = 1
        }

        public enum LivenessSessionStatus
        {
            SESSION_STATE_NOT_START = 0,
            SESSION_STATE_DURING = 1,
            SESSION_STATE_DONE = 2,
            SESSION_STATE_ERROR = 3,
            SESSION_STATE_TIMEOUT = 4
        }

        // mouth open, eye close, head left, right, up, down, shake
        private static readonly int[] m_arrActions = { 1, 3, 51, 52, 53, 54, 60 };
        // a mean absolute difference above this passes the action
        private const double m_dblPassDifference = 10.0;

        private int m_nActionCount;
        private int m_nTimeout;
        private bool m_bInit = false;
        private int m_nCurrentAction;
        private LivenessSessionStatus m_status;
        private byte[] m_arrActionStart;
        private Stopwatch m_sw = new Stopwatch();
        private List<byte[]> m_lstImages = new List<byte[]>();

        public bool Init(int nMode, int nTimeout, int nExeMode, bool bSaveFrame, bool bLowAntiHack, bool bCheckContinuity)
        {
            if (nMode < 1 || nMode > 10)
                return false;
            m_nActionCount = nMode;
            m_nTimeout = nTimeout;
            m_bInit = true;
            Reset();
            return true;
        }

        public void UnInit()
        {
            m_bInit = false;
            m_lstImages.Clear();
        }

        public void Reset()
        {
            m_nCurrentAction = 0;
            m_status = LivenessSessionStatus.SESSION_STATE_NOT_START;
            m_arrActionStart = null;
            m_lstImages.Clear();
            m_sw.Reset();
        }

        public int DetectAction(byte[] data, int length, int width, int height, int depth, ref Liveness_Detect_Result result)
        {
            int nSize = width * height * depth;
            bool bValid = m_bInit && data != null && nSize > 0 && length >= nSize && data.Length >= nSize;

            if (bValid && m_status == LivenessSessionStatus.SESSION_STATE_NOT_START)
            {
                m_status = LivenessSessionStatus.SESSION_STATE_DURING;
                m_sw.Start();
            }
            int nTimeLeft = Math.Max(0, (int)Math.Ceiling(m_nTimeout - m_sw.Elapsed.TotalSeconds));

            if (bValid && m_status == LivenessSessionStatus.SESSION_STATE_DURING)
            {
                if (nTimeLeft == 0)
                {
                    m_status = LivenessSessionStatus.SESSION_STATE_TIMEOUT;
                }
                else if (m_arrActionStart == null)
                {
                    m_arrActionStart = data.Take(nSize).ToArray();
                }
                else if (MeanDifference(m_arrActionStart, data, nSize) > m_dblPassDifference)
                {
                    m_lstImages.Add(ToJpeg(data, width, height));
                    m_arrActionStart = data.Take(nSize).ToArray();
                    m_nCurrentAction++;
                    if (m_nCurrentAction == m_nActionCount)
                        m_status = LivenessSessionStatus.SESSION_STATE_DONE;
                }
            }

            if (result.arrActionType == null)
                result.arrActionType = new int[10];
            if (result.arrActionResult == null)
                result.arrActionResult = new int[10];
            result.nSessionState = (int)m_status;
            result.nCurrentActionIndex = Math.Min(m_nCurrentAction, m_nActionCount - 1);
            result.nTimeLeftInSec = nTimeLeft;
            for (int i = 0; i < 10; i++)
            {
                result.arrActionType[i] = i < m_nActionCount ? m_arrActions[i % m_arrActions.Length] : 0;
                result.arrActionResult[i] = i < m_nCurrentAction ? 1 : 0;
            }

            return (int)(bValid ? LivenessRuntimeCode.LIVENESS_OK : LivenessRuntimeCode.LIVENESS_ERROR_INVALID_INPUT);
        }

        public void GetImageCount(ref int nCount)
        {
            nCount = m_lstImages.Count;
        }

        public byte[] GetImageN(int n)
        {
            return m_lstImages[n];
        }

        /// <summary>
        /// The package is Base64 of the JSON of a QueryImagePackageResult: the user content and the
        /// kept JPEGs in Base64. Returns the first kept JPEG, or null when none is kept.
        /// </summary>
        public byte[] GetEncryptData(string strUserContent, ref string strPackage)
        {
            QueryImagePackageResult package = new QueryImagePackageResult();
            package.customer_defined_content = strUserContent;
            package.query_image_contents = m_lstImages.Select(Convert.ToBase64String).ToArray();
            strPackage = Convert.ToBase64String(Encoding.UTF8.GetBytes(JSON.JsonToString(package)));
            return m_lstImages.Count > 0 ? m_lstImages[0] : null;
        }

        private static double MeanDifference(byte[] arrA, byte[] arrB, int nSize)
        {
            long nSum = 0;
            for (int i = 0; i < nSize; i++)
                nSum += Math.Abs(arrA[i] - arrB[i]);
            return (double)nSum / nSize;
        }

        // 24-bit rows of width*3 bytes to a JPEG
        private static byte[] ToJpeg(byte[] data, int width, int height)
        {
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (MemoryStream ms = new MemoryStream())
            {
                BitmapData dat = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data, y * width * 3, dat.Scan0 + y * dat.Stride, width * 3);
                bmp.UnlockBits(dat);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
