/*
 * Collects a description of the host (network address, OS, CPU, memory, screen, executable and
 * product) and uploads it with the result of a liveness session. uploaddata stores its arguments
 * in static fields and, when uploading is chosen, starts a thread running ThreadChild. ThreadChild
 * reads those fields, builds a JSON text by string concatenation, pads it to a multiple of 16
 * characters, encrypts it with Rijndael in CBC mode and POSTs {"data":"<Base64>"} to the stored
 * URL. The thread leaves the reply in ResponseResult.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;


namespace LivenessDetection.WindowsSDK
{
    /// <summary>
    /// An instance is a snapshot of the host taken in its constructor; the static members carry
    /// upload state from uploaddata to the worker thread.
    /// </summary>
    public class Sysinfo
    {
        /// <summary>
        /// Filled once by the constructor; a null value means nothing was found, and GetInfoString
        /// leaves that entry out.
        /// </summary>
        private string mstrMac;
        private string mstrOS;
        private string mstrExe;
        private string mstrExeVersion;
        private string mstrCpu;
        private string mstrMem;
        private string mstrResolution;
        private string mstrProduct;
        private string mstrProductVersion;

        //上传选择
        public static bool SysUploadChoice;
        /// <summary>
        /// Set by the worker thread when the POST returns; an empty string means the request ended
        /// in a WebException or UriFormatException.
        /// </summary>
        public static string ResponseResult;
        public static int syslen;
        public static System.Drawing.Image sysBackgroundImage;
        public static byte[] sysbuff;
        public static string sysjson;
        public static string sysWrongType;
        public static string sysbuffbase64;
        public static string sysNowtime;
        public static string sysAESed;
        public static string sysproductname;
        public static string sysproductversion;
        public static Sysinfo sysComputerConfig;
        public static int sysm;
        /// <summary>
        /// Holds the name of one action while ThreadChild writes the history.
        /// </summary>
        public static string sysActionBefore;
        public static int sysStatusCode;
        public static int sysnActionCount;
        /// <summary>
        /// Copies of the first sysnActionCount + 1 entries of the caller's arrays, made by
        /// uploaddata before the thread starts.
        /// </summary>
        public static int[] sysarrActionType;
        public static int[] sysarrActionStatus;

        [System.Runtime.InteropServices.DllImport("kernel32")] 
        private static extern int GetPrivateProfileString( string section, string key,string defVal, System.Text.StringBuilder retVal,
        int size, string filePath);

        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString( string section, string key, string val, string filePath);

        /// <summary>
        /// Queries every value at construction, through network interfaces, WMI and the screen, so
        /// building an instance can take noticeable time; the product name and version are stored
        /// as passed.
        /// </summary>
        public Sysinfo(string strProduct, string strVersion)
        {
            mstrMac = GetMac();
            mstrOS = GetOS();
            mstrExe = Application.ProductName;
            mstrExeVersion = Application.ProductVersion;
            mstrCpu = GetCpu();
            mstrMem = GetMem();
            mstrResolution = GetResolution();
            mstrProduct = strProduct;
            mstrProductVersion = strVersion;
        }

        /// <summary>
        /// Returns JSON members with no surrounding braces, each ending in a comma, e.g.
        /// "CPU":"x","Product":"y",; the trailing comma lets ThreadChild open with "{" and append
        /// its own members straight after.
        /// </summary>
        public string GetInfoString()
        {
            string str = "";

            if (mstrMac != null)
            {
                str = str + "\"Mac Address\":\"";
                str = str + mstrMac;
                str = str + "\",";
            }

            if (mstrOS != null)
            {
                str = str + "\"Operating System\":\"";
                str = str + mstrOS;
                str = str + "\",";
            }

            if (mstrCpu != null)
            {
                str = str + "\"CPU\":\"";
                str = str + mstrCpu;
                str = str + "\",";
            }

            if (mstrMem != null)
            {
                str = str + "\"Phisical Memory\":\"";
                str = str + mstrMem;
                str = str + "\",";
            }

            if (mstrExe != null)
            {
                str = str + "\"Executable\":\"";
                str = str + mstrExe;
                str = str + "\",";
            }

            if (mstrExeVersion != null)
            {
                str = str + "\"Executable Version\":\"";
                str = str + mstrExeVersion;
                str = str + "\",";
            }

            if (mstrProduct != null)
            {
                str = str + "\"Product\":\"";
                str = str + mstrProduct;
                str = str + "\",";
            }

            if (mstrProductVersion != null)
            {
                str = str + "\"Product Version\":\"";
                str = str + mstrProductVersion;
                str = str + "\",";
            }

            if (mstrResolution != null)
            {
                str = str + "\"Screen Resolution\":\"";
                str = str + mstrResolution;
                str = str + "\",";
            }

            return str;
        }

        /// <summary>
        /// Uses the first interface whose status is Up and writes its bytes as uppercase two-digit
        /// hex joined by dashes, e.g. 00-1A-2B-3C-4D-5E; returns null when no interface is up.
        /// </summary>
        private static string GetMac()
        {
            string smac = null;
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nis)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    PhysicalAddress pa = ni.GetPhysicalAddress();
                    byte[] bytes = pa.GetAddressBytes();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        sb.Append(bytes[i].ToString("X2"));
                        if (i != bytes.Length - 1)
                        {
                            sb.Append("-");
                        }
                    }
                    smac = sb.ToString();
                    break;
                }
            }
            return smac;
        }

        private static string GetOS()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Joins the Name of each Win32_Processor instance, each preceded by a space, so two
        /// processors give " A B"; returns null when no name was found.
        /// </summary>
        private static string GetCpu()
        {
            string scpu = "";
            ManagementClass mcpu = new ManagementClass("Win32_Processor");
            ManagementObjectCollection mocpu = mcpu.GetInstances();
            foreach (ManagementObject m in mocpu)
            {
                object ob = m.Properties["Name"].Value;
                if (ob != null)
                {
                    scpu = scpu + " ";
                    scpu = scpu + ob.ToString();
                }
            }
            mocpu.Dispose();
            mcpu.Dispose();

            if (scpu.Length == 0)
            {
                scpu = null;
            }
            return scpu;
        }

        /// <summary>
        /// Adds the Capacity in bytes of every Win32_PhysicalMemory module.
        /// </summary>
        private static string GetMem()
        {
            long minstalledmemory = 0;
            ManagementClass mcinstalledmemory = new ManagementClass("Win32_PhysicalMemory");
            ManagementObjectCollection mominstalledmemory = mcinstalledmemory.GetInstances();
            foreach (ManagementObject mo in mominstalledmemory)
            {
                minstalledmemory += long.Parse(mo.Properties["Capacity"].Value.ToString());
            }
            mominstalledmemory.Dispose();
            mcinstalledmemory.Dispose();

            // Two integer divisions turn bytes into whole mebibytes: 8589934592 becomes 8192,
            // written as "8192.00 MB".
            minstalledmemory /= 1024;
            minstalledmemory /= 1024;
            return minstalledmemory.ToString("0.00") + " MB";
        }

        /// <summary>
        /// Only the primary screen is measured, giving text such as 1920X1080.
        /// </summary>
        private static string GetResolution()
        {
            return Screen.PrimaryScreen.Bounds.Width.ToString() + "X" + Screen.PrimaryScreen.Bounds.Height.ToString();
        }

        /// <summary>
        /// Sends data to url and returns the whole response body as text, or an empty string when
        /// the request fails with a WebException or an invalid URL.
        /// </summary>
        public static string PostDataToServer(string url, string data, string method)
        {
            string resultData = "";

            try
            {
                HttpWebRequest httpRequest = WebRequest.Create(url) as HttpWebRequest;
                // Only the exact strings "GET" and "POST" are matched; any other value, or null,
                // leaves the request's default method and sends no body.
                if (method != null)
                {
                    if (method == "GET")
                    {
                        httpRequest.Method = "GET";
                    }
                    else if (method == "POST")
                    {
                        httpRequest.Method = "POST";
                        // The body is written only for POST, as UTF-8 JSON with its length set
                        // before the request stream opens.
                        byte[] content = System.Text.Encoding.UTF8.GetBytes(data);
                        httpRequest.ContentType = "application/json;charset=utf-8";
                        httpRequest.ContentLength = content.Length;
                        System.IO.Stream outstream = httpRequest.GetRequestStream();
                        outstream.Write(content, 0, content.Length);
                        outstream.Close();
                    }
                }
                // The response is read to the end and its readers and stream are closed before
                // returning.
                HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();
                Stream resultStream = response.GetResponseStream();
                StreamReader sr = new StreamReader(resultStream);
                resultData = sr.ReadToEnd();
                sr.Close();
                resultStream.Close();
                response.Close();
            }
            catch (System.Net.WebException)
            {
            }
            catch (UriFormatException)
            {
            }

            // Errors are turned into this empty string, so callers cannot tell a failed request
            // from an empty reply.
            return resultData;
        }

        /// <summary>
        /// Encodes the bitmap in its own RawFormat; the ArgumentNullException is passed on to the
        /// caller.
        /// </summary>
        public static byte[] BitmapToBytes(Bitmap Bitmap)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream();
                // a Bitmap made in memory has no encoder of its own, so it is saved as PNG
                Bitmap.Save(ms, Bitmap.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : Bitmap.RawFormat);
                return ms.ToArray();
            }
            catch (ArgumentNullException ex)
            {
                throw ex;
            }
            finally
            {
                ms.Close();
            }
        }

        /// <summary>
        /// Always encodes as JPEG whatever the source format; ThreadChild uses it for the last
        /// camera frame.
        /// </summary>
        public static byte[] ImageToByte(Image image)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
            catch (ArgumentNullException ex)
            {
                throw ex;
            }
            finally
            {
                ms.Close();
            }
        }

        /// <summary>
        /// Key, IV and text are taken as UTF-8 bytes and the cipher text is returned as Base64.
        /// </summary>
        public static string Encrypt(string toEncrypt, string key, string iv)
        {
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] ivarray = System.Text.Encoding.UTF8.GetBytes(iv);
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(toEncrypt);

            // Rijndael keeps its default 128-bit block here, so the IV must come to 16 bytes and
            // the key to 16, 24 or 32 bytes, or setting them throws.
            RijndaelManaged rDel = new RijndaelManaged
            {
                Key = keyArray,
                IV = ivarray,
                Mode = System.Security.Cryptography.CipherMode.CBC,
                Padding = System.Security.Cryptography.PaddingMode.Zeros
            };

            ICryptoTransform cTransform = rDel.CreateEncryptor();
            // Zero padding fills the last block with zero bytes; text already on a 16-byte
            // boundary gets no padding.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }


        /// <summary>
        /// The exact request body of the latest upload, kept after the POST.
        /// </summary>
        public static string LastJson = "";
        public static string uploadurl = "";

        /// <summary>
        /// Runs on the thread started by uploaddata and depends on every static field that method
        /// sets.
        /// </summary>
        public static void ThreadChild()
        {
            // A fresh host snapshot is taken for each upload.
            sysComputerConfig = new Sysinfo(sysproductname, sysproductversion);
            sysjson = "{";
            sysjson += sysComputerConfig.GetInfoString();

            // Session codes 0, 1, 3 and 4 get names; every other code, 2 included, is reported as
            // "success".
            switch (sysStatusCode)
            {
                case 0:
                    sysWrongType = "not start";
                    break;
                case 1:
                    sysWrongType = "not sure";
                    break;
                case 3:
                    sysWrongType = "check fail";
                    break;
                case 4:
                    sysWrongType = "time out";
                    break;
                default:
                    sysWrongType = "success";
                    break;
            }
            sysjson += "\"WrongType\":\"";
            sysjson += sysWrongType;
            sysjson += "\",";
            // The last frame goes through JPEG and then Base64, so the image travels as text
            // inside the JSON.
            sysbuff = ImageToByte(sysBackgroundImage);
            sysbuffbase64 = Convert.ToBase64String(sysbuff);
            sysjson += "\"The last image\":\"";
            sysjson += sysbuffbase64;
            sysjson += "\",";
            // The "u" pattern gives yyyy-MM-dd HH:mm:ssZ, applied here to local time without
            // conversion.
            sysNowtime = string.Format("{0:u}", DateTime.Now);
            sysjson += "\"The upload time\":\"";
            sysjson += sysNowtime;
            sysjson += "\",";
            sysjson += "\"ActionHistory\":\"";
            // Writes sysnActionCount + 1 entries; with sysnActionCount = 2 the text reads "(1):  A
            // (2):  B  ( Current ):  C  ", the last entry always being the current one.
            for (int k = 0; k < sysnActionCount + 1; k++)
            {
                if (k == sysnActionCount) sysjson += "( Current )";
                else
                {
                    sysjson += "(";
                    sysjson += (k + 1).ToString();
                    sysjson += ")";
                }
                sysjson += ":  ";
                // Unlisted action codes are written as "success".
                switch (sysarrActionType[k])
                {
                    case 0:
                        sysActionBefore = "FACIAL_ACTION_UNKOWN";
                        break;
                    case 1:
                        sysActionBefore = "FACIAL_ACTION_MOUTH_OPEN";
                        break;
                    case 3:
                        sysActionBefore = "FACIAL_ACTION_EYE_CLOSE";
                        break;
                    case 50:
                        sysActionBefore = "FACIAL_ACTION_CAPTURE";
                        break;
                    case 51:
                        sysActionBefore = "FACIAL_ACTION_HEAD_LEFT";
                        break;
                    case 52:
                        sysActionBefore = "FACIAL_ACTION_HEAD_RIGHT";
                        break;
                    case 53:
                        sysActionBefore = "FACIAL_ACTION_HEAD_UP";
                        break;
                    case 54:
                        sysActionBefore = "FACIAL_ACTION_HEAD_DOWN";
                        break;
                    case 60:
                        sysActionBefore = "FACIAL_ACTION_HEAD_SHAKE_SIDE_TO_SIDE";
                        break;
                    default:
                        sysActionBefore = "success";
                        break;
                }
                sysjson += sysActionBefore;
                sysjson += "  ";
            }
            sysjson += "\",";
            // Padding makes the final text a multiple of 16 characters: the member adds 5 + (25 -
            // sysm) + 2 = 32 - sysm characters. With syslen = 1000, sysm = 8, 17 letters are added
            // and the total is 1024; when every character is one UTF-8 byte, the plaintext fills
            // whole AES blocks.
            syslen = sysjson.Length;
            sysm = syslen % 16;
            sysjson += "\"T\":\"";
            for (int i = 7; i < 32 - sysm; i++)
            {
                sysjson += "i";
            }
            sysjson += "\"";
            sysjson += "}";
            // The whole JSON, host details included, is encrypted before it leaves the machine.
            sysAESed= Encrypt(sysjson, "AES_KEY_16_BYTES", "AES_IV__16_BYTES");

            // The Base64 alphabet holds no quotes or backslashes, so the cipher text can sit
            // inside the JSON string as it is.
            LastJson = "{";
            LastJson += "\"data\":\"";
            LastJson += sysAESed;
            LastJson += "\"";
            LastJson += "}";
            // Blocks this worker thread until the server answers or the request fails.
            ResponseResult = PostDataToServer(uploadurl, LastJson, "POST");
        }

        /// <summary>
        /// Both action arrays must hold at least nCurrentActionIndex + 1 entries, or the copy
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static void uploaddata(string Productname, string Productversion, Image image, int nSessionState, int nCurrentActionIndex, int[] arrActionTypeRE, int[] arrActionResultRE, bool UploadChoice,string uploadurl)
        {
            sysBackgroundImage = image;
            Sysinfo.uploadurl = uploadurl;
            sysproductname = Productname;
            sysproductversion = Productversion;
            sysStatusCode = nSessionState;
            sysnActionCount = nCurrentActionIndex;
            // Fresh arrays are made so the thread sees the values as they were at this call.
            sysarrActionType = new int[sysnActionCount + 1];
            sysarrActionStatus = new int[sysnActionCount + 1];
            SysUploadChoice = UploadChoice;
            for (int k = 0; k < sysnActionCount + 1; k++)
            {
                sysarrActionType[k] = arrActionTypeRE[k];
                sysarrActionStatus[k] = arrActionResultRE[k];
            }

            // The fields are stored even when uploading is off, but no thread is started and
            // ResponseResult is left unchanged.
            if (!SysUploadChoice)
                return;

            //使用线程获取反馈上传结果
            new System.Threading.Thread(ThreadChild).Start();
        }

    }
}
