/*
 * Thin wrappers over XmlSerializer. Two overloads rebuild an object of a given type from an XML
 * string or a stream, and one writes an object out as indented UTF-8 XML text without namespace
 * declarations.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// Xml序列化工具类
    /// </summary>
    public static class XmlSerializeUtil
    {
        public static object Deserialize(Type type, string xml)
        {
            using (var sr = new StringReader(xml))
            {
                var xmldes = new XmlSerializer(type);
                return xmldes.Deserialize(sr);
            }
        }

        /// <summary>
        /// The stream is read but not disposed, so the caller keeps ownership.
        /// </summary>
        public static object Deserialize(Type type, Stream stream)
        {
            var xmldes = new XmlSerializer(type);
            return xmldes.Deserialize(stream);
        }

        /// <summary>
        /// 序列化当前对象为XML
        /// </summary>
        /// <returns></returns>
        public static string Serializer(Type type, object obj)
        {
            string result = string.Empty;

            using (var ms = new MemoryStream())
            {
                //设置Xml编码格式和缩进   
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };   
                // UTF8Encoding(false) in the settings means no byte-order mark is written ahead of
                // the XML.
                using (XmlWriter writer = XmlWriter.Create(ms, settings))   
                {
                    // Mapping the empty prefix to the empty namespace stops the serializer from
                    // adding its default xsi and xsd declarations to the root.
                    var xns = new XmlSerializerNamespaces();
                    //添加一个对象Namespace   
                    xns.Add(string.Empty, string.Empty); 
                    var xmlSerialize = new XmlSerializer(type);    
                    //调用序列化方法Serialize   
                    xmlSerialize.Serialize(writer, obj, xns);

                    result = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return result;
        }
    }
}
