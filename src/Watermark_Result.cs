/*
 * Holds the original and the processed image content of a watermark result as strings.
 */
using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    [DataContract]
    public class Watermark_Result
    {
        [DataMember]
        public String origin_image_content;

        [DataMember]
        public String processed_image_content;
    }
}
