/*
 * One user record for upload: its id, a label starting at 1, and image content starting empty.
 */
using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UploadUserInfo
    {
        [DataMember]
        public String user_id;

        [DataMember]
        public int label = 1;

        [DataMember]
        public String image_content = "";

    }
}
