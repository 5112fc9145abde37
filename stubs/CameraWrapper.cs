// Stand-in for the webcam and its capture driver, which cannot be had here. Its cameras are folders
// of image files named in the environment variable CAMERA_FRAMES (folders separated by the path
// separator; camera N is folder N). Only the members LivenessControlWrapper calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LivenessDetection.WindowsSDK
{
    public class CameraWrapper
    {
        public enum CCM_PIXELFORMAT
        {
            CCM_PIXELFORMAT_UNKNOWN = 0,
            CCM_PIXELFORMAT_RGB24 = 1
        }

        /// <summary>
        /// Gets each frame in pData, width*3 bytes a row, or IntPtr.Zero for a frame that is no image.
        /// </summary>
        public delegate void FrameCallback(int nID, IntPtr pData);

        // the size of each running camera, for GetInfo
        private static readonly Dictionary<int, Size> m_dicRunning = new Dictionary<int, Size>();

        private int m_nCameraID;
        private Thread m_thread = null;
        private volatile bool m_bRunning = false;

        public CameraWrapper(int nCameraID)
        {
            m_nCameraID = nCameraID;
        }

        public int GetCameraID()
        {
            return m_nCameraID;
        }

        /// <summary>
        /// Moves to the next folder of CAMERA_FRAMES, after the last one back to the first.
        /// </summary>
        public void SwitchCamera()
        {
            m_nCameraID = (m_nCameraID + 1) % Math.Max(1, GetFolders().Length);
        }

        public static void GetInfo(int nID, ref int nWidth, ref int nHeight, ref int nChannels, ref int nColorSpace)
        {
            lock (m_dicRunning)
            {
                Size size;
                if (!m_dicRunning.TryGetValue(nID, out size))
                {
                    nColorSpace = (int)CCM_PIXELFORMAT.CCM_PIXELFORMAT_UNKNOWN;
                    return;
                }
                nWidth = size.Width;
                nHeight = size.Height;
                nChannels = 3;
                nColorSpace = (int)CCM_PIXELFORMAT.CCM_PIXELFORMAT_RGB24;
            }
        }

        /// <summary>
        /// Plays the folder's images in name order, looping, scaled to nWidth x nHeight, nFPS a second
        /// on a thread of its own. False when the camera or its images are missing.
        /// </summary>
        public bool Start(FrameCallback callback, int nWidth, int nHeight, int nFPS)
        {
            Close();

            string[] arrFolders = GetFolders();
            if (m_nCameraID < 0 || m_nCameraID >= arrFolders.Length || !Directory.Exists(arrFolders[m_nCameraID]))
                return false;
            string[] arrFiles = Directory.GetFiles(arrFolders[m_nCameraID]).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (arrFiles.Length == 0)
                return false;

            List<byte[]> lstFrames = arrFiles.Select(f => LoadFrame(f, nWidth, nHeight)).ToList();

            lock (m_dicRunning)
            {
                m_dicRunning[m_nCameraID] = new Size(nWidth, nHeight);
            }
            int nID = m_nCameraID;
            m_bRunning = true;
            m_thread = new Thread(() => Play(callback, nID, lstFrames, nWidth * nHeight * 3, 1000 / Math.Max(1, nFPS)));
            m_thread.IsBackground = true;
            m_thread.Start();
            return true;
        }

        /// <summary>
        /// Stops the frames and waits for the thread, except when called on that thread itself.
        /// </summary>
        public void Close()
        {
            m_bRunning = false;
            Thread thread = m_thread;
            m_thread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        private void Play(FrameCallback callback, int nID, List<byte[]> lstFrames, int nLength, int nDelayMs)
        {
            IntPtr pBuffer = Marshal.AllocHGlobal(nLength);
            try
            {
                for (int i = 0; m_bRunning; i = (i + 1) % lstFrames.Count)
                {
                    byte[] arrFrame = lstFrames[i];
                    if (arrFrame != null)
                        Marshal.Copy(arrFrame, 0, pBuffer, nLength);
                    callback(nID, arrFrame != null ? pBuffer : IntPtr.Zero);
                    Thread.Sleep(nDelayMs);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
        }

        private static string[] GetFolders()
        {
            string strFolders = Environment.GetEnvironmentVariable("CAMERA_FRAMES") ?? "";
            return strFolders.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }

        // the image scaled to the size, as 24-bit rows of width*3 bytes; null when the file is no image
        private static byte[] LoadFrame(string strFile, int nWidth, int nHeight)
        {
            Image img;
            try
            {
                img = Image.FromFile(strFile);
            }
            catch (Exception)
            {
                return null;
            }
            using (img)
            using (Bitmap bmp = new Bitmap(nWidth, nHeight, PixelFormat.Format24bppRgb))
            {
                using (Graphics graph = Graphics.FromImage(bmp))
                {
                    graph.DrawImage(img, 0, 0, nWidth, nHeight);
                }
                byte[] arrFrame = new byte[nWidth * nHeight * 3];
                BitmapData dat = bmp.LockBits(new Rectangle(0, 0, nWidth, nHeight), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < nHeight; y++)
                    Marshal.Copy(dat.Scan0 + y * dat.Stride, arrFrame, y * nWidth * 3, nWidth * 3);
                bmp.UnlockBits(dat);
                return arrFrame;
            }
        }
    }
}
