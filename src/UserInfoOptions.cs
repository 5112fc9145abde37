/*
 * Per-request JSON switches; every flag starts false, and image_type starts at 1, unlike the 301
 * used by UploadOptions.
 */
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UserInfoOptions
    {
        [DataMember]
        public bool auto_rotate;

        [DataMember]
        public bool idcard_confirm;

        [DataMember]
        public bool idcard_ocr;

        [DataMember]
        public bool remove_watermark;

        [DataMember]
        public bool check_repo;

        [DataMember]
        public int image_type = 1;

    }
}
