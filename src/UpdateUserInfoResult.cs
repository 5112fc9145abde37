/*
 * Adds watermark and repository results to the partial UpdateUserInfoResult, both built as empty
 * objects when it is created with new; Verify_Result carries the pass flag and similarity scores.
 */
using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    public partial class UpdateUserInfoResult
    {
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
