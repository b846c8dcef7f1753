/*
 * Holds string constants shared by the data services: a one-character database string placeholder,
 * a set of keys whose values equal their own names, and the codes that record how a production
 * order was created.
 */
using PrilaRo.Mes.CustomDataModel;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// 自定义数据库常量字段
    /// </summary>
    public static class CustomDBUtils
    {
        public const string DB_STRING_PLACEHOLDER = "-";

        /// <summary>
        /// Each key's value is identical to its name, so the constant and the text it stands for
        /// are the same.
        /// </summary>
        public const string DE_SEQ_NO = "DE_SEQ_NO";
        public const string EM_SEQ_NO = "EM_SEQ_NO";
        public const string JN_SEQ_NO = "JN_SEQ_NO";
        public const string LOT_SEQ_NO = "LOT_SEQ_NO";
        public const string MD_SEQ_NO = "MD_SEQ_NO";
        public const string MM_SEQ_NO = "MM_SEQ_NO";
        public const string PCK_SEQ_NO = "PCK_SEQ_NO";
        public const string PDM_SEQ_NO = "PDM_SEQ_NO";
        public const string PM_SEQ_NO = "PM_SEQ_NO";
        public const string PO_SEQ_NO = "PO_SEQ_NO";
        public const string PP_SEQ_NO = "PP_SEQ_NO";
        public const string PPA_SEQ_NO = "PPA_SEQ_NO";
        public const string PPS_SEQ_NO = "PPS_SEQ_NO";
        public const string QC_SEQ_NO = "QC_SEQ_NO";
        public const string STF_SEQ_NO = "STF_SEQ_NO";
        public const string SYS_SEQ_NO = "SYS_SEQ_NO";
        public const string USER_SEQ_NO = "USER_SEQ_NO";
        public const string WM_SEQ_NO = "WM_SEQ_NO";

        /// <summary>
        /// Source codes are short strings, and Null reuses the placeholder '-' rather than a null
        /// reference, so every member here is a non-empty string.
        /// </summary>
        public class ProductionOrderSourceType
        {
            public const string DocumentImport = "DOC";
            public const string Interface = "INTF";
            public const string ManualCreate = "MANC";
            public const string Null = DB_STRING_PLACEHOLDER;
            public const string ProducePlan = "PLAN";
        }
    }
}
