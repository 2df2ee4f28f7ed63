/*
 * Turns JSON properties into a URL-encoded form body, and strings into SQL literal or condition
 * fragments meant to be concatenated into statement text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace lorralor.Tools
{
    public class Util
    {
        /// <summary>
        /// 对象转为表单内容，如 a=1&amp;ifAcceptList%5B%5D=50
        /// </summary>
        public static string ParamJSON(JObject jo)
        {
            List<string> list = new List<string>();
            foreach (JProperty p in jo.Properties())
            {
                // Both name and value are percent-encoded, so a property named "ifAcceptList[]"
                // with value 50 becomes ifAcceptList%5B%5D=50. An array or object value is sent as
                // its JSON text.
                list.Add(Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(GetJSOValue(p.Value)));
            }
            return string.Join("&", list.ToArray());
        }

        /// <summary>
        /// 取节点文本，不存在或为null时返回空串
        /// </summary>
        public static string GetJSOValue(JToken jt)
        {
            // For a string token, ToString gives the raw text without JSON quotes.
            return jt == null || jt.Type == JTokenType.Null ? "" : jt.ToString();
        }

        public static string GetStringSQLValue(string s)
        {
            // O'Neil becomes 'O''Neil' (quotes doubled), and null or "" becomes NULL.
            return string.IsNullOrEmpty(s) ? "NULL" : "'" + s.Replace("'", "''") + "'";
        }

        public static string GetIntSQLValue(string s)
        {
            int n;
            // "12" gives 12, while "", null or "abc" give NULL. Surrounding spaces are accepted,
            // so " 7" gives 7.
            return int.TryParse(s, out n) ? n.ToString() : "NULL";
        }

        /// <summary>
        /// 条件值：空为 IS NULL，否则为 =数字
        /// </summary>
        public static string GetIntWhereValue(string s)
        {
            int n;
            // "5" gives "=5" and "" gives " IS NULL", so the result can be appended directly after
            // a column name.
            return int.TryParse(s, out n) ? "=" + n : " IS NULL";
        }
    }
}
