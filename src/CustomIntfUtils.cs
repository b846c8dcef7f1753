/*
 * Builds the XML reply string that interface calls return. The reply holds a result code ("Y" for
 * success, "N" for failure), a message, and optionally three extra data fields, all packed into an
 * InterfaceResult and passed to XmlSerializeUtil.Serializer.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using PrilaRo.Mes.DBMServer.Services;

namespace PrilaRo.Mes.DBMServer
{
    public static class CustomIntfUtils
    {
        /// <summary>
        /// Sets only ResultCode and Message before serializing; ErrorCode and the three DataArg
        /// fields stay null.
        /// </summary>
        public static string GenerateInterfaceResult(bool result, string message)
        {
            InterfaceResult obj = new InterfaceResult();
            obj.ResultCode = result ? "Y" : "N";
            obj.Message = message;
            return XmlSerializeUtil.Serializer(typeof(InterfaceResult), obj);
        }

        /// <summary>
        /// Works like the two-argument form, but also copies the three data arguments exactly as
        /// given, nulls included.
        /// </summary>
        public static string GenerateInterfaceResult(bool result, string message, string dataArg01, string dataArg02, string dataArg03)
        {
            InterfaceResult obj = new InterfaceResult();
            obj.ResultCode = result ? "Y" : "N";
            obj.Message = message;
            obj.DataArg01 = dataArg01;
            obj.DataArg02 = dataArg02;
            obj.DataArg03 = dataArg03;
            return XmlSerializeUtil.Serializer(typeof(InterfaceResult), obj);
        }
    }

    /// <summary>
    /// When this type is serialized with XmlSerializer, XmlRoot names the root element Result.
    /// </summary>
    [XmlRoot("Result", IsNullable = false)]
    public class InterfaceResult
    {
        public InterfaceResult()
        {
            Initialize();
        }

        /// <summary>
        /// Runs during data-contract deserialization, which does not call constructors, so the
        /// constructor's setup still takes place.
        /// </summary>
        [OnDeserializing]
        private void Initialize(StreamingContext context)
        {
            Initialize();
        }

        private void Initialize()
        {
           
        }

        private string m_resultCode;
       /// <summary>
       /// 结果代码
       /// </summary>
        [DataMember(IsRequired = true, Order = 0)]
        public string ResultCode
        {
            get { return m_resultCode; }
            set { m_resultCode = value; }
        }

        private string m_errorCode;
        /// <summary>
        /// 错误代码
        /// </summary>
        [DataMember(IsRequired = false, Order = 1)]
        public string ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }

        private string m_message;
        /// <summary>
        /// 结果信息
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        private string m_dataArg01;
        /// <summary>
        /// [可选]系统附加字段
        /// </summary>
        [DataMember(IsRequired = false, Order = 3)]
        public string DataArg01
        {
            get { return m_dataArg01; }
            set { m_dataArg01 = value; }
        }
        private string m_dataArg02;
        /// <summary>
        /// [可选]系统附加字段
        /// </summary>
        [DataMember(IsRequired = true, Order = 4)]
        public string DataArg02
        {
            get { return m_dataArg02; }
            set { m_dataArg02 = value; }
        }
        private string m_dataArg03;
        /// <summary>
        /// [可选]系统附加字段
        /// </summary>
        [DataMember(IsRequired = false, Order = 5)]
        public string DataArg03
        {
            get { return m_dataArg03; }
            set { m_dataArg03 = value; }
        }
    }
}
