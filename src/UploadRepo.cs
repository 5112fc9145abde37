/*
 * Adds an options member, starting with UploadOptions defaults, to UploadRepo.
 */
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    public partial class UploadRepo
    {
        [DataMember]
        public UploadOptions options = new UploadOptions();


    }
}
