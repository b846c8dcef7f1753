/*
 * Holds the server's shared code tables: domain ID keys, dictionaries that map stored status or
 * type codes to Chinese display labels, and nested classes of string constants that name the same
 * codes, so other code can compare and assign them without literals. A code has meaning only
 * inside its own table, because the same letter means different states in different tables. For
 * example, "C" is cancel in ProducePlanStatus but the expand step in DicProductionOrderStatus, and
 * cancel is "O" in IntfMessageStatus and DispOrderStatus. Many dictionaries pair with a nested
 * class that uses the same keys, so a new code usually has to be added to both.
 */
using System.Collections.Generic;

using PrilaRo.Mes.CustomDataModel;

namespace PrilaRo.Mes.DBMServer
{
    /// <summary>
    /// Static holder only: nothing here is computed at runtime beyond filling each dictionary once,
    /// when the class is first used.
    /// </summary>
    public static class CustomDomUtils
    { 
        /// <summary>
        /// Domain IDs are plain string keys. Because they are const, their values are copied into
        /// calling assemblies at compile time, so a changed value reaches a caller only after that
        /// caller is rebuilt.
        /// </summary>
        public const string DOMID_MM_DEF_TYPE        = "MM_DEF_TYPE";
        public const string DOMID_WM_OP_STG_TYPE     = "WM_OP_STG_TYPE";
        public const string DOMID_WM_SUP_LEVEL       = "WM_SUP_LEVEL";

        public const string DOMID_USER_MODEL_REPLACE = "USER_MODEL_REPLACE";

        public const string DOMID_MM_MODEL_ID_MAP    = "MM_MODEL_ID_MAP";
        public const string DOMID_MM_CODE_ID_MAP     = "MM_CODE_ID_MAP";

        public const string DOMID_PO_DSPO_STATUS     = "PO_DSPO_STATUS";
        public const string DOMID_PO_PO_PRD_TYPE     = "PO_PO_PRD_TYPE";

        public const string DOMID_WM_DRC_TYPE = "WM_DRC_TYPE";
        public const string DOMID_USER_ENCRP_LEVEL = "USER_ENCRP_LEVEL";

        public const string DOMID_USER_AUTOLINE_EQUIPMENT = "USER_AUTOLINE_EQUIPMENT";
        public const string DOMID_USER_LINE_HOUSE_CENTERMAP = "USER_LINE_HOUSE_CENTERMAP";
        public const string DOMID_ERP_REPORT_WORK_HOUR_MAP = "ERP_REPORT_WORK_HOUR_MAP";

        /// <summary>
        /// The constant name has no USER_ prefix, but its value does, so
        /// "USER_WORK_CENTER_SORT_INDEX" is the string any lookup receives.
        /// </summary>
        public const string DOMID_WORK_CENTER_SORT_INDEX = "USER_WORK_CENTER_SORT_INDEX";
        public const string DOMID_USER_MONTHLY_PLAN_ITEM_TYPE = "USER_MONTHLY_PLAN_ITEM_TYPE";

        /// <summary>
        /// Labels for production order status codes, in order: new, expand, schedule, release,
        /// prepare, execute, pause, finish, cancel. No nested class below lists these keys, and
        /// here "O" is cancel while "C" is the expand step.
        /// </summary>
        public static Dictionary<string, string> DicProductionOrderStatus = new Dictionary<string, string> 
	    {
	        {"N", "新建"},    	       
	        {"C", "展开"},    	       
	        {"S", "排程"},	
            {"R", "发布"},	
	        {"M", "准备"},	   
	        {"A", "执行"},    
	        {"H", "暂停"},     
            {"F", "完成"},
            {"O", "取消"}
	    };
        /// <summary>
        /// Holds labels for P, Q and V only. ProductionReportType also defines "W", which has no
        /// entry here, so indexing this dictionary with "W" throws KeyNotFoundException, while
        /// TryGetValue returns false.
        /// </summary>
        public static Dictionary<string, string> DicProductionReportType = new Dictionary<string, string> 
	    {
	        {"P", "生产"},    	       
	        {"Q", "质检"},    	       
	        {"V", "附加任务"}    	       
	    };
        /// <summary>
        /// Keys match the CCRecordStatus constants one for one.
        /// </summary>
        public static Dictionary<string, string> DicCCRecordStatus = new Dictionary<string, string>
        {
            {"N","新建"},
            {"A","执行"},
            {"F","完成"}
        };
        /// <summary>
        /// Keys match the MeaToolStatus constants. "E" is the overdue-for-inspection state,
        /// separate from "S" (scrapped) and "D" (disabled).
        /// </summary>
        public static Dictionary<string, string> DicMeaToolStatus = new Dictionary<string, string> 
	    {
	        {"N", "在用"},    	       
	        {"S", "报废"},    	       
	        {"D", "禁用"},	
            {"L", "借出"},	
	        {"T", "送检"},	   
	        {"E", "超期未检"}    
	    };
        /// <summary>
        /// QC result labels keyed as in MeaToolQCStatus. "A" (approved for use) and "R" (restricted
        /// use) are conditional passes between "Q" pass and "F" fail, and "C" means waiting for
        /// inspection.
        /// </summary>
        public static Dictionary<string, string> DicMeaToolQCStatus = new Dictionary<string, string> 
	    {
            {"Q", "合格"},    	       
            {"F", "不合格"},    	       
            {"A", "准用"},    	       
            {"R", "限用"},
            {"C", "待检"}
	    };
        /// <summary>
        /// Same codes as DicMeaToolStatus plus "U", labelled sealed; the keys mirror the
        /// CeToolStatus constants.
        /// </summary>
        public static Dictionary<string, string> DicCeToolStatus = new Dictionary<string, string> 
	    {
	        {"N", "在用"},    	       
	        {"S", "报废"},    	       
	        {"D", "禁用"},	
            {"L", "借出"},	
            {"U", "封存"},	
            {"T", "送检"},	   
	        {"E", "超期未检"}    
	    };
        /// <summary>
        /// Same content as DicMeaToolQCStatus, but a separate instance, so editing one dictionary
        /// leaves the other unchanged.
        /// </summary>
        public static Dictionary<string, string> DicCeToolQCStatus = new Dictionary<string, string> 
	    {
            {"Q", "合格"},    	       
            {"F", "不合格"},    	       
            {"A", "准用"},    	       
            {"R", "限用"},
            {"C", "待检"}
	    };
        /// <summary>
        /// Keys match CeToolTestType: "S" is self inspection and "D" is external inspection.
        /// </summary>
        public static Dictionary<string, string> DicCeTestType = new Dictionary<string, string> 
	    {
            {"S", "自检"},    	       
            {"D", "外检"}
	    };
        /// <summary>
        /// Test record states keyed as in CeTestRecordStatus and MeaTestRecordStatus. Keys are one
        /// or two characters long (TO, GB, CC), so callers cannot assume single-letter codes.
        /// </summary>
        public static Dictionary<string, string> DicCeTestRecordStatus = new Dictionary<string, string> 
	    {
            {"S", "提交"},    	       
            {"TO", "接收"},    	       
            {"GB", "回退"},    	       
            {"C", "取消"},
            {"D","外送"},
            {"CC", "检定完成"}
	    };
        /// <summary>
        /// Progress view of the same record codes: it adds "N" for a tool in use and leaves out
        /// cancel "C", matching CeTestProgressStatus.
        /// </summary>
        public static Dictionary<string, string> DicCeTestProgressStatus = new Dictionary<string, string> 
	    {
            {"N", "在用"},   
            {"S", "提交"},    	       
            {"TO", "接收"},    	       
            {"GB", "回退"}, 
            {"D","外送"},
            {"CC", "检定完成"}
	    };
        /// <summary>
        /// Calibration cycle units keyed as in CeToolCycleUnit. "T" counts uses rather than a span
        /// of time: a cycle of 5 with unit "T" means five times, while 5 with "Y" means five years.
        /// </summary>
        public static Dictionary<string, string> DicCeToolCycleUnit = new Dictionary<string, string> 
	    {
            {"Y", "年"},    	       
            {"M", "月"},    	       
            {"D", "天"},    	       
            {"T", "次"}
	    };
        /// <summary>
        /// Inspection-request workflow for fixture tools, keyed as in
        /// FixtureDefinitionToolInspStatus: new, sent, received, external or self test, returned,
        /// then finish or cancel.
        /// </summary>
        public static Dictionary<string, string> DicFixtureDefinitionToolInspStatus = new Dictionary<string, string>
        {
            {"N","新建"},
            {"A","送检"},          
            {"R","接收"},             
            {"ET","外检"},               
            {"ST","自检"},             
            {"TC","检回"},             
            {"F","完成"},  
            {"C","取消"},  
        
        };
        /// <summary>
        /// Status of the tool itself, keyed as in FixtureDefinitionToolStatus. Here "C" labels the
        /// sealed state, not a cancel, and the table has no finish code.
        /// </summary>
        public static Dictionary<string, string> DicFixtureDefinitionToolStatus = new Dictionary<string, string>
        {
            {"N","在用"},
            {"A","送检"},          
            {"R","接收"},             
            {"ET","外检"},               
            {" ST","自检"},             
            {"TC","检回"},             
            {"C","封存"},  
        
        };
       
        /// <summary>
        /// Y/N pair for flag columns. CustomIntfUtils writes the same two letters as interface
        /// result codes.
        /// </summary>
        public class BooleanChar
        {
            public const string True  = "Y"; 
            public const string False = "N"; 
        };

        /// <summary>
        /// Plan lifecycle codes, where cancel is "C" and the expanded state is "E".
        /// </summary>
        public class ProducePlanStatus
        {
            public const string New     = "N";
            public const string Expand  = "E";
            public const string Active  = "A";
            public const string Finish  = "F";
            public const string Cancel  = "C";
        }

        public class ProductionOrderOrganizeStatus
        {
            public const string New = "N";
            public const string Error = "E";
            public const string Finish = "F";
        }

        /// <summary>
        /// Same codes as ProductionOrderOrganizeStatus plus "M" for a missing report.
        /// </summary>
        public class ProductionReportOrganizeStatus
        {
            public const string New = "N";
            public const string Error = "E";
            public const string Missing = "M";
            public const string Finish = "F";
        }

        public class ProducePlanType
        {
            public const string Assemble = "A";
            public const string Produce  = "P";
        }

        public class StorageOrderType
        {
            public const string Inbound  = "I";
            public const string Outbound = "O";
        }

        public class MessageStatus
        {
            public const string New = "N";
            public const string Finished  = "F";
        }

        /// <summary>
        /// Interface message states use "O", not "C", for cancel. AutoLineInterfaceStatus uses the
        /// same four codes.
        /// </summary>
        public class IntfMessageStatus
        {
            public const string New = "N";
            public const string Cancel = "O";
            public const string Error = "E";
            public const string Finish = "F";
        }

        /// <summary>
        /// Report kind codes, with "-" as the unknown placeholder. "W" here is named Coordination,
        /// while ProductionReportType names the same letter Outsource.
        /// </summary>
        public class PPReprotType
        {
            public const string UnKnow = "-";
            public const string Coordination  = "W";
            public const string Additional = "V";
            public const string Quality = "Q"; 
            public const string Production = "P";
        }

        public class InveOrderSTATUS
        {
            public const string UnKnow = "-";
            public const string New = "N";
            public const string Performance = "P";
            public const string Cancel = "C";
            public const string Finish = "F";
            public const string Release = "R";
        }

        public class WM_WH_STATUS
        {
            public const string UnKnow = "-";
            public const string Active = "A";
            public const string Cancle = "C";
        }

        public class InveOrderItemSTATUS
        {
            public const string New = "N";
            public const string Finish = "F";
        }

        /// <summary>
        /// String codes N, P, F and S; the CaseinType enum at the end of the class is a separate,
        /// numeric scheme.
        /// </summary>
        public class CaseinStatus 
        {
            public const string New = "N"; 
            public const string Product = "P";
            public const string Finish = "F";
            public const string Submit = "S";
        };

        /// <summary>
        /// Adds two waiting states between release and finish: "P" for pending inspection and "S"
        /// for pending outbound storage.
        /// </summary>
        public class UserDeliSlipStatus 
        {
            public const string New = "N";
            public const string Release = "R";
            public const string Cancle = "C";
            public const string PendInsp = "P";
            public const string PendOutStorage="S";
            public const string Finish = "F";
        }; 
         
        public class UserDeliSlipDetaStatus  
        {
            public const string New = "N";
            public const string Executing = "E";
            public const string Finish = "F";
        };

        /// <summary>
        /// Uses "Y"/"N" like BooleanChar, plus "U" for not yet confirmed, which makes it a
        /// three-valued flag.
        /// </summary>
        public class UserDeliSlipBatQualified  
        {
            public const string UnConfirm = "U";
            public const string Qualified = "Y";
            public const string NQualified = "N";
        }; 

        /// <summary>
        /// Uses "-" for "no state", as DispatchOrderStatus, ProductSegmentType and several later
        /// tables also do.
        /// </summary>
        public class MaterialLotStatus
        {
            public const string Null = "-";
            public const string New = "N";
            public const string Produced = "P";
            public const string Transfer = "T";
            public const string Finished = "F";
            public const string InStroke = "I";
            public const string OutStroke = "O";
        }

        public class ProductionReportType
        {
            public const string Product = "P";
            public const string Quality = "Q";
            public const string Virtual = "V";
            public const string Outsource = "W";
        }

        public class DispatchOrderStatus
        {
            public const string Actived = "A";
            public const string Cancel = "C";
            public const string Finish = "F";
            public const string New = "N";
            public const string Null = "-";
            public const string Released = "R";
        }

        /// <summary>
        /// Segment types use two- or three-letter codes, unlike the one-letter status tables.
        /// </summary>
        public class ProductSegmentType
        {
            public const string Null = "-";
            public const string Product = "PRD";
            public const string Assembly = "ASM";
            public const string Quality = "QC";
            public const string OutSource = "WX";
        }

        public class ProductionOrderReportStatus
        {
            public const string Finish = "F";
            public const string New = "N";
            public const string Null = "-";
            public const string Part = "P";
        }

        public class ProductionRouteStatus
        {
            public const string Null = "-";
            public const string Approved = "A";
            public const string Cancel = "C";
        }

        public class AutoLineInterfaceStatus
        {
            public const string New = "N";
            public const string Cancel = "O";
            public const string Error = "E";
            public const string Finish = "F";
        }

        /// <summary>
        /// Two-letter type codes for automatic-line interface messages. AutoLineInterfaceDirection
        /// separately gives "S" for send and "R" for receive.
        /// </summary>
        public class AutoLineInterfaceType
        {
            public const string PostTask = "PT";
            public const string ProductionReport = "PR";
            public const string DownTime = "DT";
            public const string SegmentResult = "SR";
            public const string TaskQuery = "TQ";
            public const string MatLotQuery = "LQ";
        }

        public class AutoLineInterfaceDirection
        {
            public const string Send = "S";
            public const string Receive = "R";
        }

        public class SegmentResultType
        {
            public const string Null = "-";
            public const string Product = "P";
            public const string Report = "R";
            public const string Check = "C";
        }

        public class SegmentMaterialFeedMode
        {
            public const string Null = "-";
            public const string MLT = "T";
            public const string LOT = "L";
            public const string DEF = "D";
            public const string STO = "S";
        }

        /// <summary>
        /// Separate from DispatchOrderStatus: this set adds pick "P" and hold "H", and cancels with
        /// "O" where DispatchOrderStatus uses "C".
        /// </summary>
        public class DispOrderStatus
        {
            public const string New = "N";
            public const string Pick = "P";
            public const string Actived = "A";
            public const string Finished = "F";
            public const string Hold = "H";
            public const string Cancel = "O";
        }

        public class MaterialLotQualityStatus
        {
            public const string Product = "P";
            public const string QCPending = "Q";
            public const string Scrap = "S";
        }

        public class MonthlyPlanStatus
        {
            public const string New = "N";
            public const string Released = "R";
            public const string Adjusted = "A";
            public const string Cancel = "C";
        }

        /// <summary>
        /// Starts at "C" (calculated) rather than "N", and cancels with "O", so "C" in this table
        /// must not be read as cancel.
        /// </summary>
        public class DomPOSegmentStatus
        {
            public const string Calculated = "C";
            public const string Released = "R";
            public const string Started = "S";
            public const string Finished = "F";
            public const string Cancel = "O";
        }

        public class SPCExtractStatus
        {
            public const string New = "N";
            public const string Finished = "F";
            public const string Cancel = "C";
            public const string Error = "E";
        }

        public class MMLotGenerateType
        {
            public const string Local = "L";
            public const string In = "I";
        }

        public class ErpStorgeStatus
        {
            public const string Finished = "F";
            public const string Error = "E";
        }

        public class CCRecordStatus
        {
            public const string New = "N";
            public const string Active = "A";
            public const string Finish="F";
        }
        
        /// <summary>
        /// Constants for the DicMeaToolStatus keys; looking up any of these six values in that
        /// dictionary succeeds.
        /// </summary>
        public class MeaToolStatus
        {
            public const string Normal = "N";
            public const string Scrapped = "S";
            public const string Disabled = "D";
            public const string Lent = "L";
            public const string Test = "T";
            public const string Expired = "E";
          }
        public class MeaToolQCStatus
        {
            public const string Qualified = "Q";
            public const string Failed = "F";
            public const string Approved = "A";
            public const string Restricted = "R";
            public const string Check = "C";
        }
        /// <summary>
        /// Holds the same six codes as CeTestRecordStatus, but the two classes are independent, so
        /// a change to one does not reach the other.
        /// </summary>
        public class MeaTestRecordStatus
        {
            public const string Submit = "S";
            public const string TakeOver = "TO";
            public const string GoBack = "GB";
            public const string Cancel = "C";
            public const string Delivery = "D";
            public const string CheckCompleted = "CC";
        }
        public class MeaTestProgressStatus
        {
            public const string Normal = "N";
            public const string Submit = "S";
            public const string TakeOver = "TO";
            public const string GoBack = "GB";
            public const string Delivery = "D";
            public const string CheckCompleted = "CC";
        }
        public class MeaTestRecordType
        {
            public const string Check = "C";
            public const string Return = "R";
        }

        public class MonthPlanResult
        {
            public const string Finished = "F";
            public const string Unfinshed = "U";
        }

        /// <summary>
        /// Extends MonthPlanResult's F/U with "I" for in progress.
        /// </summary>
        public class DynamicMonthPlanResult
        {
            public const string Finished = "F";
            public const string Unfinshed = "U";
            public const string Inprocessof = "I"; 
        }

        public class CeToolStatus
        {
            public const string Normal = "N";
            public const string Scrapped = "S";
            public const string Disabled = "D";
            public const string Lent = "L";
            public const string Untested = "U";
            public const string Test = "T";
            public const string Expired = "E";
        }
        
        public class CeToolQCStatus
        {
            public const string Qualified = "Q";
            public const string Failed = "F";
            public const string Approved = "A";
            public const string Restricted = "R";
            public const string Check = "C";
        }
        public class CeToolTestType
        {
            public const string SelfInsp = "S";
            public const string DeliverInsp = "D";
        }
        public class CeTestRecordStatus
        {
            public const string Submit = "S";
            public const string TakeOver = "TO";
            public const string GoBack = "GB";
            public const string Cancel = "C";
            public const string Delivery = "D";
            public const string CheckCompleted = "CC";
        }
        public class CeTestProgressStatus
        {
            public const string Normal = "N";
            public const string Submit = "S";
            public const string TakeOver = "TO";
            public const string GoBack = "GB";
            public const string Delivery = "D";
            public const string CheckCompleted = "CC";
        }
        public class CeTestRecordType
        {
            public const string Check = "C";
            public const string Return = "R";
        }

        public class CeToolCycleUnit
        {
            public const string Year = "Y";
            public const string Month= "M";
            public const string Day = "D";
            public const string Time = "T";
        }
        public class FixtureDefinitionToolInspStatus
        {
            public const string New = "N";
            public const string Apply = "A";
            public const string Receive = "R";
            public const string ExportTest = "ET";
            public const string SelfTest = "ST";
            public const string TestComplete = "TC";
            public const string Finish = "F";
            public const string Cancel = "C";
        
        }
        /// <summary>
        /// Constants for the DicFixtureDefinitionToolStatus keys. Each value is written exactly
        /// like its dictionary key, so lookups with these constants succeed.
        /// </summary>
        public class FixtureDefinitionToolStatus
        {
            public const string Normal = "N";
            public const string Apply = "A";
            public const string Receive = "R";
            public const string ExportTest = "ET";
            public const string SelfTest = " ST";
            public const string TestComplete = "TC";
            public const string Cancel = "C";
        }

        public class QualityInspectOrderStatus
        {
            public const string Actived = "A";
            public const string Cancel = "C";
            public const string Finished = "F";
            public const string New = "N";
            public const string Null = "-";
            public const string Pending = "P";
            public const string Released = "R";
        }

        /// <summary>
        /// Type codes are the inspection abbreviations themselves (IQC, IPQC, PQC, FQC), up to four
        /// characters long, with "-" for none.
        /// </summary>
        public class QualityInspectOrderType
        {
            public const string FQC = "FQC";
            public const string IPQC = "IPQC";
            public const string IQC = "IQC";
            public const string Null = "-";
            public const string PQC = "PQC";
        }

        public class QualityInspectOrderTestStatus
        {
            public const string Actived = "A";
            public const string Finished = "F";
            public const string New = "N";
            public const string Null = "-";
        }

        public class MaterialSampleStatus
        {
            public const string Actived = "A";
            public const string Cancel = "C";
            public const string Finish = "F";
            public const string New = "N";
            public const string Null = "-";
        }

        /// <summary>
        /// Each code joins a subject letter and a period letter with an underscore. Subjects are S
        /// for segment, W for warehouse, T for turnover and M for MDC; periods are Y, Q, M or D.
        /// For example, warehouse by quarter is "W" + "_" + "Q", giving "W_Q".
        /// </summary>
        public class ObjectMiddleInfoType
        {
            public const string SegmentYearType = "S_Y";
            public const string SegmentMonthType = "S_M";
            public const string SegmentDayType = "S_D";
            public const string SegmentQuarterType = "S_Q";
            public const string WareHouseYearType = "W_Y";
            public const string WareHouseMonthType = "W_M";
            public const string WareHouseDayType = "W_D";
            public const string WareHouseQuarterType = "W_Q";
            public const string TurnOverYearType = "T_Y";
            public const string TurnOverMonthType = "T_M";
            public const string TurnOverDayType = "T_D";
            public const string TurnOverQuarterType = "T_Q";
            public const string MDCYearType = "M_Y";
            public const string MDCMonthType = "M_M";
            public const string MDCDayType = "M_D";
            public const string MDCQuarterType = "M_Q";
        }

        /// <summary>
        /// Unlike the string tables, this is an enum with explicit values 0 and 1, so the stored
        /// numbers stay the same if the members are reordered.
        /// </summary>
        public enum CaseinType
        {
            New = 0,
            Progress = 1,
        }
    }
}
