/*
 * Adds a label member, starting at 1, to UserInfo1vN.
 */
using System;
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    public partial class UserInfo1vN
    {
        [DataMember]
        public int label = 1;
    }
}
