using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LivenessDetection.WindowsSDK
{
    //结构体务必用DataContract特性来注释
    //每个成员都要用DataMember特性来注释
    [DataContract]
    public struct CompareImageData
    {
        [DataMember]
        public string user_id;

        [DataMember]
        public string query_image_content;

    }

    [DataContract]
    public struct CompareDlbData
    {
        [DataMember]
        public string user_id;

        [DataMember]
        public string query_image_content;

        [DataMember]
        public string query_image_package;

        [DataMember]
        public bool query_image_package_check_same_person;

        [DataMember]
        public bool query_image_package_return_image_list;
    }

    [DataContract]
    public struct QueryImagePackageResult
    {
        [DataMember]
        public string customer_defined_content;

        [DataMember]
        public string[] query_image_contents;
    }

}
