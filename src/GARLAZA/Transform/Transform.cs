/*
 * Converts data among JSON (Json.NET JToken), XML (XmlNode/XmlDocument), plain CLR objects and
 * ADO.NET rows, mostly as extension methods. Many conversions go through text: XML to JSON
 * serializes with JsonConvert.SerializeXmlNode and re-parses, JSON to XML wraps content in a named
 * root so Json.NET can build a single-rooted document, and object to XML runs XmlSerializer and
 * reloads the output. Row mapping from DataRow or IDataReader matches public properties to column
 * names and parses each cell's string form by property type; the list builders prune unmatched
 * properties once and reuse that list for every row. lTimeConverter fixes the DateTime text
 * written by ObjectToJson and ObjectToJsonString, and LogResolver drops members marked with
 * LogAttribute.NoWrite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;


namespace GARLAZA.Transform
{
    /// <summary>
    /// 資料轉換
    /// </summary>
    public static class Transform
    {
        #region Json轉換擴展方法

        #region Json to ???

        /// <summary>
        /// Json 轉 Json
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static JToken JsonToJson(this string json)
        {
            // JToken.Parse accepts any JSON value (object, array or primitive) and throws
            // JsonReaderException on malformed text.
            return JToken.Parse(json);
        }

        /// <summary>
        /// Xml 轉 Json
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static JToken XmlToJson(this string xml)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on malformed markup; the whole document is passed on, so
            // a declaration, if present, shows up in the JSON as a "?xml" property.
            doc.LoadXml(xml);
            return XmlToJson(doc);
        }

        /// <summary>
        /// XmlNode 轉 Json
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static JToken XmlToJson(this XmlNode node)
        {
            // Attributes become "@name" properties and repeated sibling elements become arrays
            // under Json.NET's XML conventions; the text is re-parsed so callers get a navigable
            // token tree.
            return JsonToJson(JsonConvert.SerializeXmlNode(node));
        }

        /// <summary>
        /// XmlNode 轉 JsonStr
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static string XmlToJsonString(this XmlNode node)
        {
            string requesttext = JsonConvert.SerializeXmlNode(node).Replace("\r\n", "");
            return requesttext;
        }

        /// <summary>
        /// Object 轉 Json
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static JToken ObjectToJson(this object obj)
        {
            
            // lTimeConverter makes DateTime members come out as "yyyy/MM/dd HH:mm:ss" strings
            // before the text is parsed back into a JToken.
            return JsonToJson(JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, new lTimeConverter()));
        }

        /// <summary>
        /// Object 轉 JsonStr
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToJsonString(this object obj)
        {
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, new lTimeConverter());
        }

        /// <summary>
        /// Object 轉 JsonStr(忽略 null)
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToJsonString_IgnoreNull(this object obj)
        {
            // Uses settings instead of lTimeConverter, getting the same date pattern from
            // DateFormatString. DefaultValueHandling.Ignore also drops members equal to their
            // type's default, such as an int of 0 or a false bool, not only nulls.
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore, DateFormatString = "yyyy/MM/dd HH:mm:ss", DateTimeZoneHandling = DateTimeZoneHandling.Local });
        }

        #endregion Json to ???

        #region Xml to ???

        /// <summary>
        /// Xml 轉 Xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XmlNode XmlToXml(this string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Returns the XmlDocument itself, so OuterXml on the result includes any XML
            // declaration from the input.
            return doc;
        }

        /// <summary>
        /// Json 轉 XmlNode
        /// </summary>
        /// <param name="json">輸入 Json 格式字串</param>
        /// <param name="RootName">輸入最外層Root名稱(預設 root)</param>
        /// <param name="ChildName">輸入陣列名稱(預設 child)</param>
        /// <returns></returns>
        public static XmlNode JsonToXml(this string json, string RootName = "root", string ChildName = "child")
        {
            return JsonToXml(JToken.Parse(json), RootName, ChildName);
        }

        /// <summary>
        /// Json 轉 XmlNode
        /// </summary>
        /// <param name="jobj">輸入 Json 物件(JToken)</param>
        /// <param name="RootName">輸入最外層Root名稱(預設 root)</param>
        /// <param name="ChildName">輸入陣列名稱(預設 child)</param>
        /// <returns></returns>
        public static XmlNode JsonToXml(this JToken jobj, string RootName = "root", string ChildName = "child")
        {
            // jobj must be a JObject or a JArray; any other token, such as a bare JValue, reaches
            // the JArray cast below and throws InvalidCastException. A JObject not matching the
            // check below is wrapped by DeserializeXmlNode under RootName, e.g. {"a":1,"b":2}
            // becomes <root><a>1</a><b>2</b></root>, which also avoids the multiple-root error a
            // multi-property object would cause.
            if (jobj.GetType() == typeof(JObject))
            {
                //如果最外層為{}沒有root，就是直接指定轉換，或已包含root、child
                if (((JObject)jobj).Count == 1 && jobj[RootName] != null && jobj[RootName].GetType() == typeof(JObject) &&
                    ((jobj[RootName][ChildName] != null && jobj[RootName][ChildName].GetType() == typeof(JArray)) || jobj[RootName][ChildName] == null)
                    )
                {
                    // The object already has exactly one RootName property holding an object whose
                    // ChildName member is missing or an array, so it is taken as pre-wrapped and
                    // no extra root is added; e.g. {"root":{"child":[1,2]}} yields
                    // <root><child>1</child><child>2</child></root>.
                    return JsonConvert.DeserializeXmlNode(jobj.ToString());
                }
                else
                    return JsonConvert.DeserializeXmlNode(jobj.ToString(), RootName);
            }
            else
            {
                //如果最外層為[]直接轉換會異常
                StringBuilder sb = new StringBuilder("<" + RootName + ">");
                // Arrays are assembled by hand because Json.NET cannot build a document from a
                // top-level array; each item becomes one element inside <RootName>.
                foreach (JToken item in (JArray)jobj)
                {
                    // A primitive item becomes <ChildName>value</ChildName>; an object or nested
                    // array recurses with ChildName as its root and "child" as its own array name
                    // regardless of the caller's ChildName. E.g. [1,{"a":2}] gives
                    // <root><child>1</child><child><a>2</a></child></root>.
                    sb.Append((item is JValue ? JsonConvert.DeserializeXmlNode(new JObject(new JProperty(ChildName, item)).ToString()) : JsonToXml(item, ChildName, "child")).OuterXml);
                }
                sb.Append("</" + RootName + ">");
                // Reloading the markup makes this branch return an XmlDocument like the object
                // branch; an empty array gives <root></root>.
                return XmlToXml(sb.ToString());
            }
        }

        /// <summary>
        /// Json 轉 XmlNode 轉 String
        /// </summary>
        /// <param name="jobj">輸入 Json 物件(JToken)</param>
        /// <param name="RootName">輸入最外層Root名稱(預設 root)</param>
        /// <param name="ChildName">輸入陣列名稱(預設 child)</param>
        /// <returns></returns>
        public static string JsonToXmlString(this JToken jobj, string RootName = "root", string ChildName = "child")
        {
            string requesttext = JsonToXml(jobj, RootName, ChildName).OuterXml.Replace("\r\n", "");
            return requesttext;
        }

        /// <summary>
        /// Object 轉 Xml
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static XmlNode ObjectToXml(this Object obj)
        {
            // A string argument is treated as XML markup and parsed, not serialized as a string
            // object, so non-XML text throws XmlException; a null obj throws at GetType.
            if (obj.GetType() == typeof(string))
                return XmlToXml(obj.ToString());
            StringBuilder builder = new StringBuilder();
            // The writer must be disposed, flushing its output, before the builder is read below,
            // or the text could be incomplete. Writing to a StringBuilder produces a declaration
            // with encoding="utf-16", which LoadXml accepts because it reads a string.
            using (XmlWriter writer = XmlWriter.Create(builder))
            {
                // XmlSerializer needs a public type with a parameterless constructor and throws
                // InvalidOperationException otherwise.
                XmlSerializer ser = new XmlSerializer(obj.GetType());
                ser.Serialize(writer, obj);
            }
            return XmlToXml(builder.ToString());
        }

        /// <summary>
        /// Object 轉 XmlString
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToXmlString(this Object obj)
        {
            // OuterXml covers the whole document, so for non-string input the result starts with
            // the declaration XmlSerializer wrote.
            return ObjectToXml(obj).OuterXml.Replace("\r\n", "");
        }

        #endregion Xml to ???

        #region json,xml to object

        /// <summary>
        /// 將Json字串轉換成List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<T> JsonToList<T>(this string json)
        {
            // The JSON must be an array or the literal null, which returns a null list; an object
            // throws JsonSerializationException.
            return JsonConvert.DeserializeObject<List<T>>(json);
        }

        /// <summary>
        /// 將Json字串轉換成物件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T JsonToObject<T>(this string json)
        {
            // With NullValueHandling.Ignore, a JSON null leaves the target member at its
            // constructor-initialized value instead of assigning null.
            var settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
			return JsonConvert.DeserializeObject<T>(json, settings);
        }

        /// <summary>
        /// 將Json物件轉換成List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<T> JsonToList<T>(this JToken json)
        {
            // Unlike the JToken JsonToObject overload, no settings are passed here, so JSON nulls
            // are assigned as null.
            return JsonConvert.DeserializeObject<List<T>>(json.ToString());
        }

        /// <summary>
        /// 將Json物件轉換成物件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T JsonToObject<T>(this JToken json)
        {
            var settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
            // JToken.ToString produces indented text, which the parser reads like compact text.
            return JsonConvert.DeserializeObject<T>(json.ToString(), settings);
        }

        /// <summary>
        /// 將Xml字串轉換成List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<T> XmlToList<T>(this string xml)
        {
            using (TextReader stream = new StringReader(xml))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    // XmlSerializer for List<T> expects the root "ArrayOf" plus the element type
                    // name, e.g. <ArrayOfInt> holding <int> items for List<int>; any other root
                    // makes Deserialize throw InvalidOperationException.
                    XmlSerializer serializer = new XmlSerializer(typeof(List<T>));
                    return (List<T>)serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// 將Xml字串轉換成物件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T XmlToObject<T>(this string xml)
        {
            using (TextReader stream = new StringReader(xml))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    // The root element must match T's XmlRoot attribute or its type name,
                    // otherwise Deserialize throws InvalidOperationException.
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        #endregion json,xml to object

        #region To String

        /// <summary>
        /// Json To String
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string JsonToString(this JToken json)
        {
            // ToString is indented, so removing only the line breaks keeps the indentation spaces:
            // on a platform whose newline is CRLF, {"a":1} becomes "{  \"a\": 1}"; where the
            // newline is a bare LF nothing is removed.
            return json.ToString().Replace("\r\n", "");
        }

        /// <summary>
        /// Xml To String
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string XmlToString(this XmlNode xml)
        {
            return xml.OuterXml.Replace("\r\n", "");
        }

        #endregion To String

        #region DataTable 轉換 IList

        /// <summary>
        /// DataTable轉Object，需為DataTable.Namespace == "System"
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dt">DataTable</param>
        /// <param name="ConvertValue">回傳值自訂轉換</param>
        /// <returns></returns>
        /// <example>
        /// - 使用範例
        /// ----
        /// var list = dt.ToList<Info>(a =>
        ///             {
        ///                 a.User = Session["UserName"].FormatTrim();
        ///                
        ///                 return a;
        ///            }
        ///        );
        /// </example>
        public static List<T> ToList<T>(this DataTable da, Func<T, T> ConvertValue = null) where T : new()
        {
            // The result is never null; it is empty when the table is null or has no columns or
            // rows.
            List<T> list = new List<T>();
            if (da != null && da.Columns.Count > 0 && da.Rows.Count > 0)
            {
                // GetProperties returns public instance properties; pruning the list once here
                // saves a column check per property on every row.
                List<PropertyInfo> properties = typeof(T).GetProperties().ToList();
                if (properties != null && properties.Count() > 0)
                {
                    for (int i = 0; i < properties.Count(); i++)
                    {
                        if (!da.Columns.Contains(properties[i].Name))
                        {
                            // RemoveAt shifts the next property into index i, so decrementing i
                            // re-examines that slot; without it, the second of two adjacent
                            // unmatched properties would be skipped. DataColumnCollection.Contains
                            // matches names case-insensitively.
                            properties.RemoveAt(i);
                            i--;
                        }
                    }
                }
                foreach (DataRow dr in da.Rows)
                {
                    T t = dr.ToObject<T>(properties);
                    // The delegate's return value replaces the mapped item, so it may return a
                    // different instance; whatever it returns, including null, is added.
                    if (ConvertValue != null)
                        t = ConvertValue(t);

                    list.Add(t);
                }
            }
            return list;
        }

        /// <summary>
        /// 資料列轉Object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dr">資料列</param>
        /// <param name="properties">輸入properties增加靈活性（ToObjectExt用）</param>
        /// <returns></returns>
        public static T ToObject<T>(this DataRow dr, IList<PropertyInfo> properties = null) where T : new()
        {
            // Properties with no matching column or an empty cell keep the value new T() gave
            // them.
            T item = new T();
            if (properties == null)
                properties = typeof(T).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // Still checked because a caller may pass an unpruned list or null.
                if (!dr.Table.Columns.Contains(property.Name))
                    continue;
                // DBNull and empty strings are both skipped, so a nullable property stays null and
                // a string property keeps its default rather than being set to "".
                string strData = (dr[property.Name] != null && dr[property.Name].GetType() != typeof(DBNull)) ? dr[property.Name].ToString() : "";
                if (string.IsNullOrEmpty(strData))
                {
                    continue;
                }
                if (property.PropertyType == typeof(string) || property.PropertyType == typeof(String))
                {
                    property.SetValue(item, strData, null);
                }
                else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?) || property.PropertyType == typeof(int) || property.PropertyType == typeof(int?))
                {
                    // A failed parse stores 0 instead of throwing, e.g. "1.5" or a long cell of
                    // 5000000000 both give 0; nullable targets also receive 0, never null.
                    int value = 0; int.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(double) || property.PropertyType == typeof(double?) || property.PropertyType == typeof(double) || property.PropertyType == typeof(double?))
                {
                    // ToString above and TryParse here both use the current culture, so a double
                    // or decimal cell round-trips under the same culture settings.
                    double value = 0; double.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(decimal) || property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal) || property.PropertyType == typeof(decimal?))
                {
                    decimal value = 0; decimal.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                {
                    // DateTime cells are taken as they are, keeping their full precision; other
                    // values are parsed from text, and a failed parse leaves DateTime.MinValue.
                    DateTime value = DateTime.MinValue; if (dr[property.Name] is DateTime) value = (DateTime)dr[property.Name]; else DateTime.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?) || property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                {
                    // bool.TryParse accepts only "True" or "False" (case-insensitive, trimmed); a
                    // bit column's bool value works, but an integer 1 gives "1" and maps to false.
                    bool value = false; bool.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(char) || property.PropertyType == typeof(char))
                {
                    // char.TryParse needs exactly one character; on failure it sets value to '\0',
                    // overwriting the ' ' initial value, e.g. "ab" gives '\0'.
                    char value = ' '; char.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(string)))
                {
                    property.SetValue(item, System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(strData), null);
                }

            }
            return item;
        }


        /// <summary>
        /// DataReader轉Object(效能快)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dr">資料列</param>
        /// <param name="properties">輸入properties增加靈活性（ToObjectExt用）</param>
        /// <returns></returns>
        public static T ToObject<T>(this IDataReader dr, IList<PropertyInfo> properties = null) where T : new()
        {
            T item = new T();
            // Column 0 of the schema table holds each column's name; this schema is read again on
            // every call, including once per row from the IDataReader ToList.
            string[] columns = dr.GetSchemaTable().Rows.Cast<DataRow>().Select(a => a[0].ToString()).ToArray();
            if (properties == null)
                properties = typeof(T).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // Unlike the DataRow overload, string-array Contains is ordinal and
                // case-sensitive, so a column "id" does not match a property "Id".
                if (!columns.Contains(property.Name))
                    continue;
                string strData = (dr[property.Name] != null && dr[property.Name].GetType() != typeof(DBNull)) ? dr[property.Name].ToString() : "";
                if (string.IsNullOrEmpty(strData))
                {
                    continue;
                }
                // The type branches below follow the same rules and fallbacks as the DataRow
                // overload.
                if (property.PropertyType == typeof(string) || property.PropertyType == typeof(String))
                {
                    property.SetValue(item, strData, null);
                }
                else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?) || property.PropertyType == typeof(int) || property.PropertyType == typeof(int?))
                {
                    int value = 0; int.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(double) || property.PropertyType == typeof(double?) || property.PropertyType == typeof(double) || property.PropertyType == typeof(double?))
                {
                    double value = 0; double.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(decimal) || property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal) || property.PropertyType == typeof(decimal?))
                {
                    decimal value = 0; decimal.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                {
                    DateTime value = DateTime.MinValue; if (dr[property.Name] is DateTime) value = (DateTime)dr[property.Name]; else DateTime.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?) || property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                {
                    bool value = false; bool.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (property.PropertyType == typeof(char) || property.PropertyType == typeof(char))
                {
                    char value = ' '; char.TryParse(strData, out value);
                    property.SetValue(item, value, null);
                }
                else if (System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(string)))
                {
                    property.SetValue(item, System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(strData), null);
                }

            }
            return item;

        }


        /// <summary>
        /// DataTable轉獨立陣列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dt">傳入DataTable，取第一個欄位</param>
        /// <param name="columnName">傳入DataTable，欄位名稱</param>
        /// <returns></returns>
        public static List<T> ToList<T>(this DataTable dt, string columnName)
        {
            List<T> result = new List<T>();
            // T must be a type in the System namespace, such as int, string, DateTime or Guid; for
            // any other T, or a missing column, the result is silently empty.
            if (typeof(T).Namespace == "System" && dt != null && dt.Rows.Count > 0 && dt.Columns.Contains(columnName))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Null cells are skipped, so the list can be shorter than Rows.Count. The cast
                    // is an unboxing conversion, so T must match the stored type exactly: a long
                    // column with T int throws InvalidCastException.
                    if (dr[columnName] != null && dr[columnName] != DBNull.Value)
                        result.Add((T)dr[columnName]);
                }
            }
            return result;
        }


        /// <summary>
        /// DataReader轉List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dt"></param>
        /// <param name="ConvertValue">回傳值自訂轉換</param>
        /// <returns></returns>
        public static List<T> ToList<T>(this IDataReader dr, Func<T, T> ConvertValue = null) where T : new()
        {
            List<T> list = new List<T>();
            // The dr.Read() in this condition already moves onto the first row, which is mapped
            // before the loop so it is not lost; a null reader or one with no rows yields an empty
            // list. The reader is not closed here and ends positioned after its last row.
            if (dr != null && dr.FieldCount > 0 && dr.Read())
            {
                List<PropertyInfo> properties = typeof(T).GetProperties().ToList();
                if (properties != null && properties.Count() > 0)
                {
                    // These names come from the same schema ToObject reads, so pruning and mapping
                    // agree on case-sensitive name matching.
                    string[] columns = dr.GetSchemaTable().Rows.Cast<DataRow>().Select(a => a[0].ToString()).ToArray();
                    for (int i = 0; i < properties.Count(); i++)
                    {
                        if (!columns.Contains(properties[i].Name))
                        {
                            properties.RemoveAt(i);
                            i--;
                        }
                    }
                }
                T t = dr.ToObject<T>(properties);
                if (ConvertValue != null)
                    t = ConvertValue(t);

                list.Add(t);
                // Each ToObject call re-reads the schema table for the current row.
                while (dr.Read())
                {
                    T x = dr.ToObject<T>(properties);
                    if (ConvertValue != null)
                        x = ConvertValue(x);

                    list.Add(x);
                }
            }
            
            return list;
        }


        #endregion DataTable 轉換 IList


        #endregion Json轉換擴展方法
    }

    /// <summary>
    /// datetime 格式
    /// </summary>
    class lTimeConverter : JsonConverter
    {
        /// <summary>
        /// 指定日期格式
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Setting the serializer's and writer's date settings affects later date writes that
            // go through them; the value below is written as a ready-made string instead.
            serializer.DateFormatString = "yyyy/MM/dd HH:mm:ss";
            serializer.DateTimeZoneHandling = DateTimeZoneHandling.Local;

            writer.DateFormatString = "yyyy/MM/dd HH:mm:ss";
            writer.DateTimeZoneHandling = DateTimeZoneHandling.Local;

            // In a custom format, '/' and ':' are replaced by the culture's date and time
            // separators, so the fixed culture fixes the output characters. Writing a string means
            // the value is not converted between UTC and local time, despite the Local handling
            // set above.
            writer.WriteValue(((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss", new CultureInfo("zh-cn")));
        }

        /// <summary>
        /// ReadJson
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // In this document the converter is only passed to serialization calls, so this read
            // path is not reached by them.
            return null;
        }


        /// <summary>
        /// 檢查是否DateTime型態
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // Only DateTime itself matches; DateTime? and DateTimeOffset return false here.
            return typeof(DateTime).IsAssignableFrom(objectType);
        }
    }


    /// <summary>
    /// LogResolver
    /// </summary>
    public class LogResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        /// <summary>
        /// CreateProperties
        /// </summary>
        /// <param name="type"></param>
        /// <param name="memberSerialization"></param>
        /// <returns></returns>
        protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // DefaultContractResolver caches contracts per type, so this filter runs once per type
            // for a given resolver instance.
            var properties = base.CreateProperties(type, memberSerialization);
            return properties.Where(p =>
            {
                // GetMember searches public members only and the first match is used, so
                // p.UnderlyingName must name a public member of type; inherit: false means an
                // attribute on an overridden base member is not seen.
                var attributes = type.GetMember(p.UnderlyingName)[0].GetCustomAttributes(typeof(LogAttribute), false);
                foreach (LogAttribute attribute in attributes)
                {
                    if (attribute.NoWrite)
                    {
                        return false;
                    }
                }
                return true;
            }).ToList();
        }
    }

    /// <summary>
    /// 指定顯示日誌與否
    /// </summary>
    public class LogAttribute : Attribute
    {
        /// <summary>
        /// Defaults to false, so a member marked with the attribute but without NoWrite set is
        /// still serialized.
        /// </summary>
        private bool noWrite;
        /// <summary>
        /// 是否不顯示
        /// </summary>
        public bool NoWrite
        {
            get { return noWrite; }
            set { noWrite = value; }
        }
    }
}
