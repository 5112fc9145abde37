using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UploadPictureData
    {
        [DataMember]
        public String user_id;

        [DataMember]
        public String name = "";

        [DataMember]
        public int gender = -1;

        [DataMember]
        public int database_image_type = 3;

        [DataMember]
        public int born_year = -1;

        [DataMember]
        public String citizen_id = "";

        [DataMember]
        public int nation = -1;

        [DataMember]
        public String database_image_content = "";

    }
}
