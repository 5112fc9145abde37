// Stand-in for the cloud face service and the feedback server, which cannot be had here. It answers
// each path that SaaSinterface and Sysinfo post to, on http://127.0.0.1:PORT/, keeping users, sessions
// and the repository in memory. Two images are as alike as their pixels: both scaled to a small grey
// square, 100 less their mean absolute difference scaled to 0..100; the same person at 90 or more.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LivenessDetection.WindowsSDK.SaaSServer
{
    public class Server
    {
        private const int m_nSide = 16;
        private const double m_dblSamePerson = 90.0;

        private HttpListener m_listener = new HttpListener();
        private Dictionary<string, UploadPictureData> m_dicUsers = new Dictionary<string, UploadPictureData>();
        private Dictionary<string, string> m_dicSessions = new Dictionary<string, string>();
        private Dictionary<string, string> m_dicRepo = new Dictionary<string, string>();

        /// <summary>
        /// Each report posted to /feedback, as it came.
        /// </summary>
        public List<string> Feedback = new List<string>();

        public static void Main(string[] args)
        {
            new Server().Start(int.Parse(args[0]));
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int nPort)
        {
            m_listener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
            m_listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx = m_listener.GetContext();
                string strBody = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string strReply;
                try
                {
                    strReply = Answer(ctx.Request.Url.AbsolutePath, strBody);
                }
                catch (Exception e)
                {
                    strReply = Fail(e.Message);
                }
                if (strReply == null)
                    ctx.Response.StatusCode = 404;
                byte[] arrReply = Encoding.UTF8.GetBytes(strReply ?? "");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(arrReply, 0, arrReply.Length);
                ctx.Response.Close();
            }
        }

        private string Answer(string strPath, string strBody)
        {
            switch (strPath)
            {
                case "/face/v1/application/identity_verification/user/upload_database_image":
                    {
                        UploadPictureData upd = JSON.parse<UploadPictureData>(strBody);
                        Grey(upd.database_image_content);
                        m_dicUsers[upd.user_id] = upd;
                        return Ok();
                    }
                case "/face/v1/application/identity_verification/user":
                    {
                        UploadPictureData upd = User(JSON.parse<QueryUser>(strBody).user_id);
                        QueryUserResult res = new QueryUserResult();
                        res.user_exist = true;
                        res.name = upd.name;
                        res.gender = upd.gender;
                        res.born_year = upd.born_year;
                        res.nation = upd.nation;
                        res.citizen_id = upd.citizen_id;
                        DatabaseImage img = new DatabaseImage();
                        img.content = upd.database_image_content;
                        img.image_type = upd.database_image_type;
                        res.database_image_list = new DatabaseImage[] { img };
                        return JSON.JsonToString(res);
                    }
                case "/face/v1/application/identity_verification/face_verification":
                    {
                        CompareDlbData req = JSON.parse<CompareDlbData>(strBody);
                        string strDatabase = User(req.user_id).database_image_content;
                        if (string.IsNullOrEmpty(req.query_image_package))
                        {
                            CompareResult cr = new CompareResult();
                            cr.pair_verify_similarity = Similarity(req.query_image_content, strDatabase);
                            cr.pair_verify_result = cr.pair_verify_similarity >= m_dblSamePerson ? 0 : 1;
                            return JSON.JsonToString(cr);
                        }
                        // the package as the engine writes it: Base64 of the JSON of its images
                        QueryImagePackageResult package = JSON.parse<QueryImagePackageResult>(
                            Encoding.UTF8.GetString(Convert.FromBase64String(req.query_image_package)));
                        CompareDlbResult res = new CompareDlbResult();
                        res.pair_verify_similarity = package.query_image_contents.Max(s => Similarity(s, strDatabase));
                        res.pair_verify_result = res.pair_verify_similarity >= m_dblSamePerson ? 0 : 1;
                        if (req.query_image_package_return_image_list)
                            res.query_image_list = package.query_image_contents;
                        return JSON.JsonToString(res);
                    }
                case "/face/basic/register_user_info":
                    {
                        UpdateUserInfo uui = JSON.parse<UpdateUserInfo>(strBody);
                        Grey(uui.user_info.image_content);
                        m_dicSessions[uui.session_id] = uui.user_info.image_content;
                        return JSON.JsonToString(new UpdateUserInfoResult());
                    }
                case "/verify_query":
                    {
                        CompareImageNew cin = JSON.parse<CompareImageNew>(strBody);
                        string strSession;
                        if (cin.session_id == null || !m_dicSessions.TryGetValue(cin.session_id, out strSession))
                            return Fail("unknown session " + cin.session_id);
                        CompareImageResult res = new CompareImageResult();
                        res.verify_result = new VerifyResult();
                        res.verify_result.similarity = Similarity(cin.user_info.image_content, strSession);
                        res.verify_result.is_pass = res.verify_result.similarity >= m_dblSamePerson;
                        return JSON.JsonToString(res);
                    }
                case "/face/v1/algorithm/recognition/face_pair_verification":
                    {
                        QueryFacePair qfp = JSON.parse<QueryFacePair>(strBody);
                        CompareResult cr = new CompareResult();
                        cr.pair_verify_similarity = Similarity(qfp.query_image_content, qfp.database_image_content);
                        cr.pair_verify_result = cr.pair_verify_similarity >= m_dblSamePerson ? 0 : 1;
                        return JSON.JsonToString(cr);
                    }
                case "/face/basic/register_in_repo":
                    {
                        UploadRepo ur = JSON.parse<UploadRepo>(strBody);
                        Grey(ur.user_info.image_content);
                        m_dicRepo[ur.user_info.user_id] = ur.user_info.image_content;
                        return Ok();
                    }
                case "/face/basic/retrieval_in_repo":
                    {
                        QueryRepo1vN qr = JSON.parse<QueryRepo1vN>(strBody);
                        QueryRepo1vNResult res = new QueryRepo1vNResult();
                        res.repo_result = m_dicRepo
                            .Select(kv => new { kv, dblSimilarity = Similarity(qr.user_info.image_content, kv.Value) })
                            .OrderByDescending(m => m.dblSimilarity)
                            .Take(qr.options.return_topk_face)
                            .Select(m =>
                            {
                                RepoResult1vN rr = new RepoResult1vN();
                                rr.user_id = m.kv.Key;
                                rr.confidence = m.dblSimilarity;
                                rr.is_same_person = m.dblSimilarity >= m_dblSamePerson;
                                rr.face_image_content = qr.options.return_face_image ? m.kv.Value : null;
                                return rr;
                            }).ToArray();
                        return JSON.JsonToString(res);
                    }
                case "/feedback":
                    lock (Feedback)
                    {
                        Feedback.Add(strBody);
                    }
                    return Ok();
            }
            return null;
        }

        private UploadPictureData User(string strUserID)
        {
            UploadPictureData upd;
            if (strUserID == null || !m_dicUsers.TryGetValue(strUserID, out upd))
                throw new ArgumentException("unknown user " + strUserID);
            return upd;
        }

        private static string Ok()
        {
            BasicResult res = new BasicResult();
            res.message = "ok";
            return JSON.JsonToString(res);
        }

        private static string Fail(string strMessage)
        {
            BasicResult res = new BasicResult();
            res.rtn = -1;
            res.message = strMessage;
            return JSON.JsonToString(res);
        }

        private static double Similarity(string strImageA, string strImageB)
        {
            double[] arrA = Grey(strImageA), arrB = Grey(strImageB);
            double dblDifference = arrA.Zip(arrB, (a, b) => Math.Abs(a - b)).Average();
            return 100.0 - dblDifference * 100.0 / 255.0;
        }

        // the Base64 image scaled to a small grey square; throws when it does not decode
        private static double[] Grey(string strImage)
        {
            try
            {
                using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String(strImage))))
                using (Bitmap bmp = new Bitmap(img, m_nSide, m_nSide))
                {
                    double[] arrGrey = new double[m_nSide * m_nSide];
                    for (int i = 0; i < arrGrey.Length; i++)
                    {
                        Color c = bmp.GetPixel(i % m_nSide, i / m_nSide);
                        arrGrey[i] = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                    }
                    return arrGrey;
                }
            }
            catch (Exception)
            {
                throw new ArgumentException("the image does not decode");
            }
        }
    }
}
