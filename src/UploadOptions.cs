/*
 * JSON options for an upload; image_type starts at 301 unless changed.
 */
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class UploadOptions
    {
        [DataMember]
        public int image_type = 301;
    }
}
