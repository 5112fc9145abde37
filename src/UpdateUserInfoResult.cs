using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UpdateUserInfoResult
    {
        [DataMember]
        public int rtn;

        [DataMember]
        public String message;

        [DataMember]
        public Idcard_Ocr_Result idcard_ocr_result = new Idcard_Ocr_Result();

        [DataMember]
        public Watermark_Result watermark_result = new Watermark_Result();

        [DataMember]
        public Repo_Result repo_result = new Repo_Result();

    }
    [DataContract]
    public class Verify_Result
    {
        [DataMember]
        public bool is_pass;

        [DataMember]
        public double similarity;

        [DataMember]
        public double similarity_query_database;

        [DataMember]
        public double similarity_query_idcard;

        [DataMember]
        public double similarity_idcard_database;
    }
}
