using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UploadRepo
    {
        [DataMember]
        public int mode = 1;

        [DataMember]
        public UploadUserInfo user_info = new UploadUserInfo();

        [DataMember]
        public UploadOptions options = new UploadOptions();


    }
}
