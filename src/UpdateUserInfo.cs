using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UpdateUserInfo
    {
        [DataMember]
        public String session_id = "";

        [DataMember]
        public int mode = 1;

        [DataMember]
        public UserInfo user_info = new UserInfo();

        [DataMember]
        public UserInfoOptions options = new UserInfoOptions();
    }
}
