using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UserInfo
    {
        [DataMember]
        public String image_content;
    }

    [DataContract]
    public class UserInfo1vN
    {
        [DataMember]
        public int label = 1;

        [DataMember]
        public String image_content = "";
    }
}
