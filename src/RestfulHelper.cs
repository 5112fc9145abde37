/*
 * Serializes DataContract types to JSON text and parses them back, using
 * DataContractJsonSerializer with UTF-8 in both directions; both helpers work on whole strings
 * through a MemoryStream, so no stream or file handling reaches the caller.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace LivenessDetection.WindowsSDK
{
    //结构体务必用DataContract特性来注释
    //每个成员都要用DataMember特性来注释
    [DataContract]
    public struct QueryImagePackageResult
    {
        [DataMember]
        public string customer_defined_content;

        [DataMember]
        public string[] query_image_contents;
    }

    /// <summary>
    /// JSON of the DataContract types above and in CommTypes.cs, their field names as the keys.
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// The serializer is built from the runtime type, so members of a derived type are written
        /// too; a null obj throws at GetType.
        /// </summary>
        public static string JsonToString(object obj)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// T must be a DataContract type whose members match the JSON keys; malformed text throws
        /// from ReadObject.
        /// </summary>
        public static T parse<T>(string strJson)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(strJson)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }

}
