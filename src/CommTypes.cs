/*
 * Data contracts for the JSON bodies exchanged with the face service: request types that
 * SaaSinterface fills and serializes, and result types it parses from the replies. Since
 * DataMemberAttribute is given no Name, each field name is also the JSON key, so renaming a field
 * changes the wire format. Request types create their nested objects in field initializers, so
 * callers can set values such as user_info.image_content without allocating anything first. Most
 * result types carry rtn and message, and SaaSinterface treats rtn 0 as success before it reads
 * any other field.
 */
using System.Runtime.Serialization;

namespace LivenessDetection.WindowsSDK
{
    //
    // @ set user info
    // 

    [DataContractAttribute]
    public class UpdateUserInfo
    {
        [DataMemberAttribute]
        public int mode;
        /// <summary>
        /// Created up front so UploadUserInfo can write user_info.image_content straight away; it
        /// sets no other UserInfo field, so those go out with their defaults.
        /// </summary>
        [DataMemberAttribute]
        public UserInfo user_info = new UserInfo();
        [DataMemberAttribute]
        public Options options = new Options();

        /// <summary>
        /// UploadUserInfo puts the caller's user id here, not in user_info.user_id.
        /// </summary>
        [DataMemberAttribute]
        public string session_id;
    }

    /// <summary>
    /// Shared by UpdateUserInfo and CompareImageNew; image_content holds the image as Base64 text.
    /// </summary>
    [DataContractAttribute]
    public class UserInfo
    {
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public string image_content;
        [DataMemberAttribute]
        public string name;
        [DataMemberAttribute]
        public int gender;
        /// <summary>
        /// Declared double here, while UploadPictureData, QueryUserResult and DatabaseImage use int
        /// for born_year.
        /// </summary>
        [DataMemberAttribute]
        public double born_year;
        [DataMemberAttribute]
        public string nation;
        [DataMemberAttribute]
        public string citizen_id;
    }

    /// <summary>
    /// UploadUserInfo always overwrites image_type, with 1, 2 or the caller's value, so the 301
    /// default only goes out when this type is used elsewhere.
    /// </summary>
    [DataContractAttribute]
    public class Options
    {
        [DataMemberAttribute]
        public bool auto_rotate;
        [DataMemberAttribute]
        public bool idcard_ocr;
        [DataMemberAttribute]
        public bool idcard_confirm;
        [DataMemberAttribute]
        public int image_type = 301; // default 301 (face) 302 (idcard)
    }

    [DataContractAttribute]
    public partial class UpdateUserInfoResult
    {
        /// <summary>
        /// UploadUserInfo returns true only when this is 0; the rest of the object is then left to
        /// the caller.
        /// </summary>
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
        /// <summary>
        /// Nothing in SaaSinterface reads this; the caller of UploadUserInfo gets it through the
        /// ref result.
        /// </summary>
        [DataMemberAttribute]
        public IdcardOcrResult idcard_ocr_result;
    }

    [DataContractAttribute]
    public class IdcardOcrResult
    {
        [DataMemberAttribute]
        public bool is_idcard;
        [DataMemberAttribute]
        public string image_content;
        [DataMemberAttribute]
        public double confidence;
        [DataMemberAttribute]
        public IdcardInfo idcard_info;
    }
    [DataContractAttribute]
    public class IdcardInfo
    {
        [DataMemberAttribute]
        public string name;
        [DataMemberAttribute]
        public int gender;
        [DataMemberAttribute]
        public double born_year;
        /// <summary>
        /// An int here, while UserInfo.nation is a string, so the same idea has a different JSON
        /// type in the request and in the reply.
        /// </summary>
        [DataMemberAttribute]
        public int nation;
        [DataMemberAttribute]
        public string citizen_id;
        [DataMemberAttribute]
        public string address;
        [DataMemberAttribute]
        public string organ;
        [DataMemberAttribute]
        public string expiry;
    }


    //
    // @ compare two user info
    // 

    [DataContractAttribute]
    public class CompareImageNew
    {
        /// <summary>
        /// CompareImageNewInterface always sends 1 here.
        /// </summary>
        [DataMemberAttribute]
        public int mode;
        /// <summary>
        /// Only image_content is filled by CompareImageNewInterface; the id travels in session_id.
        /// </summary>
        [DataMemberAttribute]
        public UserInfo user_info = new UserInfo();

        [DataMemberAttribute]
        public string session_id;   // user id
    }

    [DataContractAttribute]
    public class CompareImageResult
    {
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
        /// <summary>
        /// CompareImageNewInterface reads similarity and is_pass from here once rtn is 0; if the
        /// reply has no verify_result, its exception is caught and the call reports false.
        /// </summary>
        [DataMemberAttribute]
        public VerifyResult verify_result;
    }

    [DataContractAttribute]
    public class VerifyResult
    {
        [DataMemberAttribute]
        public bool is_pass;
        [DataMemberAttribute]
        public double similarity;       // confidence
        [DataMemberAttribute]
        public string verify_image;
    }

    // basic.py 1vN

    [DataContractAttribute]
    public partial class UploadRepo
    {
        /// <summary>
        /// UploadToRepo leaves this at 1 and fills only user_info.
        /// </summary>
        [DataMemberAttribute]
        public int mode = 1;
        [DataMemberAttribute]
        public UserInfo1vN user_info = new UserInfo1vN();
    }

    /// <summary>
    /// Body for Retrieval, which sets only user_info.image_content, so user_id goes out unset and
    /// the options keep the defaults below.
    /// </summary>
    [DataContractAttribute]
    public class QueryRepo1vN
    {
        [DataMemberAttribute]
        public int mode = 1;
        [DataMemberAttribute]
        public UserInfo1vN user_info = new UserInfo1vN();
        [DataMemberAttribute]
        public Options1vN options = new Options1vN();
    }

    [DataContractAttribute]
    public partial class UserInfo1vN
    {
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public string image_content;
    };

    [DataContractAttribute]
    public class Options1vN
    {
        [DataMemberAttribute]
        public bool auto_rotate;
        [DataMemberAttribute]
        public bool auto_flip;
        [DataMemberAttribute]
        public int image_type = 301;   // default 301 (face)
        /// <summary>
        /// Sent as text, not as a number; QueryFacePair does the same, and CompareResult reads it
        /// back as a double.
        /// </summary>
        [DataMemberAttribute]
        public string true_negative_rate = "99.99"; 

        [DataMemberAttribute]
        public bool return_face_image = true;
        /// <summary>
        /// Asks the service for at most three matches in repo_result.
        /// </summary>
        [DataMemberAttribute]
        public int return_topk_face = 3;
    }

    /// <summary>
    /// UploadToRepo reads only rtn from this reply.
    /// </summary>
    [DataContractAttribute]
    public class BasicResult
    {
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
    }

    [DataContractAttribute]
    public class QueryRepo1vNResult
    {
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
        /// <summary>
        /// Filled by the service in reply to Retrieval; Retrieval passes it on without looking at
        /// it.
        /// </summary>
        [DataMemberAttribute]
        public RepoResult1vN[] repo_result;
    }

    [DataContractAttribute]
    public class RepoResult1vN
    {
        [DataMemberAttribute]
        public bool is_same_person;
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public double confidence;
        [DataMemberAttribute]
        public string face_image_content;
    }

    //
    // @ database compare image
    // 

    [DataContractAttribute]
    public class QueryFacePair
    {
        /// <summary>
        /// CompareFacePair overrides database_image_type to 4 and true_negative_rate to "99.9";
        /// query_image_type keeps its default of 3.
        /// </summary>
        [DataMemberAttribute]
        public string query_image_content;
        [DataMemberAttribute]
        public string database_image_content;
        [DataMemberAttribute]
        public bool auto_rotate_for_database;
        [DataMemberAttribute]
        public bool auto_rotate_for_query;
        [DataMemberAttribute]
        public int query_image_type = 3;
        [DataMemberAttribute]
        public int database_image_type = 3;
        [DataMemberAttribute]
        public string true_negative_rate = "99.99";
    }


    ////////////////////////
    // community version //
    ///////////////////////

    [DataContractAttribute]
    public class Repo_Result
    {
        /// <summary>
        /// Read as UpdateUserInfoResult.repo_result.
        /// </summary>
        [DataMemberAttribute]
        public bool in_repo;
        [DataMemberAttribute]
        public int label;
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public double confidence;
    }

    /// <summary>
    /// Body for CheckUserID; only the id is sent.
    /// </summary>
    [DataContractAttribute]
    public class QueryUser
    {
        [DataMemberAttribute]
        public string user_id;
    }

    /// <summary>
    /// CheckUserID reads rtn and user_exist; every other field is only deserialized.
    /// </summary>
    [DataContractAttribute]
    public class QueryUserResult
    {
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
       	[DataMemberAttribute]
		public bool user_exist;
        [DataMemberAttribute]
        public DatabaseImage[] database_image_list;
       	[DataMemberAttribute]
		public int gender;
        [DataMemberAttribute]
        public int born_year;
        [DataMemberAttribute]
        public int nation;
        [DataMemberAttribute]
        public string name;
        [DataMemberAttribute]
        public string citizen_id;
    }

    /// <summary>
    /// Reply type for UploadImage, which checks only rtn, and for CompareImage and CompareFacePair,
    /// which also need pair_verify_result.
    /// </summary>
    [DataContractAttribute]
    public class CompareResult
    {
        /// <summary>
        /// SaaSinterface counts a pair as the same person only when this is 0 and rtn is 0.
        /// </summary>
        [DataMemberAttribute]
        public int pair_verify_result;
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
        [DataMemberAttribute]
        public double db_face_quality;
        [DataMemberAttribute]
        public double db_face_prob;
        [DataMemberAttribute]
        public double query_face_quality;
        [DataMemberAttribute]
        public double query_face_prob;
        [DataMemberAttribute]
        public double pair_verify_similarity;
        [DataMemberAttribute]
        public double true_negative_rate;
        [DataMemberAttribute]
        public double false_positive_rate;
    }

    /// <summary>
    /// UploadImage fills every field, using -1 for gender, born_year and nation and an empty string
    /// for name and citizen_id.
    /// </summary>
    [DataContractAttribute]
    public class UploadPictureData
    {
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public int gender;
        [DataMemberAttribute]
        public string name;
        [DataMemberAttribute]
        public int born_year;
        [DataMemberAttribute]
        public string citizen_id;
        [DataMemberAttribute]
        public string database_image_content;
        [DataMemberAttribute]
        public int database_image_type;
        [DataMemberAttribute]
        public int nation;
    }

    /// <summary>
    /// Body for CompareImage: only the user id and the Base64 query image.
    /// </summary>
    [DataContractAttribute]
    public class CompareImageData
    {
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public string query_image_content;
    }

    /// <summary>
    /// CompareDLB leaves query_image_content empty, puts its Base64 package in query_image_package
    /// and sends both package flags as false.
    /// </summary>
    [DataContractAttribute]
    public class CompareDlbData
    {
        [DataMemberAttribute]
        public string user_id;
        [DataMemberAttribute]
        public string query_image_content;

        [DataMemberAttribute]
        public string query_image_package;
        [DataMemberAttribute]
        public bool query_image_package_return_image_list;
        [DataMemberAttribute]
        public bool query_image_package_check_same_person;
    }
    /// <summary>
    /// Reply for CompareDLB, which reads pair_verify_similarity and pair_verify_result once rtn is
    /// 0.
    /// </summary>
    [DataContractAttribute]

    public class CompareDlbResult
    {
        [DataMemberAttribute]
        public int rtn;
        [DataMemberAttribute]
        public string message;
        [DataMemberAttribute]
        public int pair_verify_result;
        [DataMemberAttribute]
        public double pair_verify_similarity;
        [DataMemberAttribute]
        public string[] query_image_list;    
    }

    /// <summary>
    /// Element type of QueryUserResult.database_image_list.
    /// </summary>
    [DataContractAttribute]
    public class DatabaseImage
    {
        [DataMemberAttribute]
        public string content;
        [DataMemberAttribute]
        public string name;
        [DataMemberAttribute]
        public int born_year;
        [DataMemberAttribute]
        public int gender;
        [DataMemberAttribute]
        public string citizen_id;
        [DataMemberAttribute]
        public int nationality;
        [DataMemberAttribute]
        public int device_type;
        [DataMemberAttribute]
        public int image_type;
        /// <summary>
        /// Kept as the string the service sends; nothing here parses it.
        /// </summary>
        [DataMemberAttribute]
        public string create_time;
    }
}
