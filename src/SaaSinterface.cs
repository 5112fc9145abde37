/*
 * Static helpers that talk to a face-recognition HTTP service. Each method fills one of the
 * DataContract request types, with images as Base64 text. It serializes the request with
 * JSON.JsonToString, posts it through PostToInterface, parses the reply into the matching result
 * type and turns rtn (plus a verdict field where there is one) into a bool. PostToInterface
 * returns null on any failure, so every caller treats a null reply as false. ReNormalize is
 * separate: it maps a similarity score onto a 0 to 100 scale by piecewise-linear interpolation.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;
namespace LivenessDetection.WindowsSDK
{
    public class SaaSinterface
    {

        /// <summary>
        /// True only when the reply parses and rtn is 0; an HTTP failure or a parse error both give
        /// false.
        /// </summary>
        public static bool UploadImage(string SaasUrl, string userid, byte[] buff, string AccessID, string AccessKey)
        {
            UploadPictureData upd = new UploadPictureData();
            upd.database_image_content = Convert.ToBase64String(buff);
            upd.database_image_type = 3;
            upd.user_id = userid;
            upd.name = "";
            upd.gender = -1;            // NEW for SaaS default
            upd.born_year = -1;         // NEW for SaaS default
            upd.citizen_id = "";
            upd.nation = -1;             // NEW for SaaS default 
            string parms = JSON.JsonToString(upd);
            try
            {
                string response = PostToInterface(SaasUrl + "/face/v1/application/identity_verification/user/upload_database_image", parms, AccessID, AccessKey);

                if (response == null)
                    return false;

                CompareResult cr = JSON.parse<CompareResult>(response);

                if (cr.rtn == 0)
                    return true;
                else
                    return false;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True only when rtn is 0 and pair_verify_result is 0; once the reply parses, cr holds it
        /// even when the result is false, so the caller can read message.
        /// </summary>
        public static bool CompareImage(string SaasUrl, string userid, byte[] buff, ref CompareResult cr)
        {
            CompareImageData cid = new CompareImageData();
            cid.query_image_content = Convert.ToBase64String(buff);
            cid.user_id = userid;
            
            string parms = JSON.JsonToString(cid);
            string response = PostToInterface(SaasUrl + "/face/v1/application/identity_verification/face_verification", parms, "testid", "testid");

            if (response != null)
            {
                try
                {
                    cr = JSON.parse<CompareResult>(response);

                    if (cr.rtn == 0)
                    {
                        return cr.pair_verify_result == 0;
                    }

                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
                return false;

            return false;
        }

        /// <summary>
        /// dblLikeness gets the service's similarity only on rtn 0; every other path sets it to
        /// 0.0. A parse error is shown in a message box, not thrown.
        /// </summary>
        public static bool CompareDLB(string SaasUrl, string userid, string strBase64DLB, 
            ref double dblLikeness, string strAccessID, string strAccessKey)
        {
            CompareDlbData cdd = new CompareDlbData();
            cdd.query_image_content = "";
            cdd.user_id = userid;

            cdd.query_image_package = strBase64DLB;
            cdd.query_image_package_check_same_person = false;
            cdd.query_image_package_return_image_list = false;

            string parms = JSON.JsonToString(cdd);
            string response = PostToInterface(SaasUrl + "/face/v1/application/identity_verification/face_verification", 
                parms, strAccessID, strAccessKey);

            if (response != null)
            {
                try
                {
                    CompareDlbResult cr = JSON.parse<CompareDlbResult>(response);

                    if (cr.rtn == 0)
                    {
                        dblLikeness = cr.pair_verify_similarity;
                        return cr.pair_verify_result == 0;
                    }

                }
                catch (Exception ee)
                {
                    MessageBox.Show(ee.ToString());
                }
            }
            dblLikeness = 0.0;
            return false;
        }

        /// <summary>
        /// An empty id returns false without any request; otherwise the result is user_exist from a
        /// reply with rtn 0.
        /// </summary>
        public static bool CheckUserID(string SaasUrl, string userid)
        {
            if (userid.Length == 0)
                return false;

            QueryUser qu = new QueryUser();
            qu.user_id = userid;

            string response = PostToInterface(SaasUrl + "/face/v1/application/identity_verification/user", JSON.JsonToString(qu), "testid", "testid");
            if (response == null)
                return false;

            try
            {
                QueryUserResult res = JSON.parse<QueryUserResult>(response);
                if (res.rtn == 0)
                {
                    return res.user_exist;
                }

            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Types 1 and 2 also set the rotate and OCR flags; any other value is sent as image_type
        /// with all three flags false.
        /// </summary>
        public static bool UploadUserInfo(string SaasUrl, string userid, byte[] buff, int nImageType, ref UpdateUserInfoResult cr)
        {
            // update user info
            UpdateUserInfo uui = new UpdateUserInfo();
            uui.session_id = userid;
            uui.mode = 1;
            uui.user_info.image_content = Convert.ToBase64String(buff);

            // use first bit for type
            if (nImageType == 1)    // portrait for comparison
            {
                uui.options.auto_rotate = true;
                uui.options.idcard_ocr = false;
                uui.options.idcard_confirm = false;
                uui.options.image_type = 1;
            }
            else if (nImageType == 2)    // idcard for OCR
            {
                uui.options.auto_rotate = true;
                uui.options.idcard_ocr = true;
                uui.options.idcard_confirm = true;
                uui.options.image_type = 2;
            }
            else
            {
                uui.options.image_type = nImageType;
            }

            string parms = JSON.JsonToString(uui);

            try
            {
                string response = PostToInterface(SaasUrl + "/face/basic/register_user_info", parms, "testid", "testid");
                if (response == null)
                    return false;

                // cr is replaced by the parsed reply whatever rtn is, so it holds
                // idcard_ocr_result when the service sent one.
                cr = JSON.parse<UpdateUserInfoResult>(response);

                if (cr.rtn == 0)
                    return true;
                else
                    return false;

            }
            catch (Exception)
            {
                return false;
            }
        }

        // new interface set session (userid) first, then compare
        public static bool CompareImageNewInterface(string SaasUrl, string userid, byte[] buff, ref double dblLikeness)
        {
            CompareImageNew cin = new CompareImageNew();
            cin.mode = 1;
            cin.user_info.image_content = Convert.ToBase64String(buff);
            cin.session_id = userid;

            string parms = JSON.JsonToString(cin);
            string response = PostToInterface(SaasUrl + "/verify_query", parms, "testid", "testid");

            if (response != null)
            {
                try
                {
                    CompareImageResult cr = JSON.parse<CompareImageResult>(response);
                    if (cr.rtn == 0)
                    {
                        dblLikeness = cr.verify_result.similarity;
                        return cr.verify_result.is_pass;
                    }

                }
                catch (Exception)
                {
                }
            }
            dblLikeness = 0.0;
            return false;
        }

        /// <summary>
        /// cr must already refer to an object, since rtn is set to -1 before any request; if the
        /// post fails, the caller sees -1 there.
        /// </summary>
        public static bool CompareFacePair(string SaasUrl , byte[] buff, byte[] buff2, ref CompareResult cr, string strAccessID, string strAccessKey)
        {
            cr.rtn = -1;

            QueryFacePair qfp = new QueryFacePair();
            qfp.query_image_content = Convert.ToBase64String(buff);
            qfp.database_image_content = Convert.ToBase64String(buff2);
            qfp.database_image_type = 4;        // bgr24
            qfp.true_negative_rate = "99.9";

            string parms = JSON.JsonToString(qfp);
            string response = PostToInterface(SaasUrl + "/face/v1/algorithm/recognition/face_pair_verification", parms, 
                strAccessID, strAccessKey);

            if (response != null)
            {
                try
                {
                    cr = JSON.parse<CompareResult>(response);

                    if (cr.rtn == 0)
                    {
                        return cr.pair_verify_result == 0;
                    }

                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
                return false;

            return false;
        }

        public static bool UploadToRepo(string SaasUrl, string strAccessID, string strAccessKey, string strUserID, byte[] buff)
        {
            UploadRepo ur = new UploadRepo();
            ur.user_info.image_content = Convert.ToBase64String(buff);
            ur.user_info.user_id = strUserID;

            string parms = JSON.JsonToString(ur);

            // mode stays 1 from the field initializer; success is rtn 0 alone.
            string response = PostToInterface(SaasUrl + "/face/basic/register_in_repo", parms, strAccessID, strAccessKey);
            if (response != null)
            {
                try
                {
                    BasicResult cr = JSON.parse<BasicResult>(response);

                    return cr.rtn == 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Sends only the query image with the QueryRepo1vN defaults (top three matches, face
        /// images returned); cr holds the reply's repo_result.
        /// </summary>
        public static bool Retrieval(string SaasUrl, string strAccessID, string strAccessKey, byte[] buff, 
            ref QueryRepo1vNResult cr)
        {
            QueryRepo1vN qr = new QueryRepo1vN();
            qr.user_info.image_content = Convert.ToBase64String(buff);

            string parms = JSON.JsonToString(qr);

            string response = PostToInterface(SaasUrl + "/face/basic/retrieval_in_repo", parms, strAccessID, strAccessKey);
            if (response != null)
            {
                try
                {
                    cr = JSON.parse<QueryRepo1vNResult>(response);

                    return cr.rtn == 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Posts parms as UTF-8 JSON with the two values in the x-access-id and x-signature
        /// headers. HttpWebRequest throws on error status codes, so those and any network failure
        /// return null, not a body.
        /// </summary>
        public static string PostToInterface(string urlStr, string parms, string accessId, string signature)
        {
            try
            {
                string returnVal = string.Empty;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(parms);

                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(urlStr);
                http.Method = "POST";
                http.ContentType = "application/json";
                http.ContentLength = bytes.Length;
                http.Headers.Add("x-access-id", accessId);
                http.Headers.Add("x-signature", signature);

                using (Stream stream = http.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                //响应结果(JSON 串)
                using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    {
                        returnVal = sr.ReadToEnd();
                    }
                }
                return returnVal;
            }
            catch (Exception)
            {
                return null;
            }
        }
        // return [0, 100]
        public static double ReNormalize(double dblScore, double[] dblRange, double[] dblScores)
        {
            // Scores at or below 0 and at or above 100 are clamped before the tables are used.
            if (dblScore <= 0.0)
                return 0.0;
            if (dblScore >= 100.0)
                return 100.0;

            // return data
            double[] input = { 0, 30, 40, 50, 55, 60, 66, 75, 80, 100 };
            double[] output = { 0, 5, 10, 20, 40, 60, 90, 95, 96, 100 };

            // if have other data
            if (dblRange != null && dblScores != null &&
                dblRange.Length == dblScores.Length && dblRange.Length > 0)
            {
                input = dblRange;
                output = dblScores;
            }

            double dblRet = 0;

            // Finds the first breakpoint at or above the score and interpolates from the one
            // before it. Example: 52.5 falls between 50 and 55, ratio 0.5, giving 20 + 0.5 × 20 =
            // 30. A score above the last custom breakpoint matches nothing and returns 0.
            for (int i = 1; i < input.Length; i++)
            {
                if (dblScore <= input[i])
                {
                    double dblRatio = (dblScore - input[i - 1]) / (input[i] - input[i - 1]);
                    dblRet = output[i - 1] + dblRatio * (output[i] - output[i - 1]);
                    break;
                }
            }

            return dblRet;
        }
    }
}
