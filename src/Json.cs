/*
 * Thin helpers over JavaScriptSerializer.DeserializeObject. Parse yields a dictionary for a JSON
 * object, and Obj, Arr, Str, Long and Bool pull typed values out. For missing keys, nulls or wrong
 * types they return null, 0 or a given default instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace HugeLauncher
{
    // JSON 读取小工具：JavaScriptSerializer 解析成 Dictionary / ArrayList，取值时容忍缺键与 null。
    internal static class Json
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large documents are not rejected by the
        /// default limit.
        /// </summary>
        static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object> Parse(string json)
        {
            return Obj(ser.DeserializeObject(json));
        }

        // 不是对象时返回 null
        public static Dictionary<string, object> Obj(object o)
        {
            return o as Dictionary<string, object>;
        }

        // 不是数组时返回 null（DeserializeObject 给出 object[]，统一转成 ArrayList）
        public static ArrayList Arr(object o)
        {
            var a = o as ArrayList;
            if (a != null) return a;
            var arr = o as object[];
            return arr == null ? null : new ArrayList(arr);
        }

        public static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            if (m == null || !m.TryGetValue(key, out v) || v == null) return null;
            // Values that are not strings are converted with the invariant culture, e.g. the
            // number 3 becomes "3".
            return v as string ?? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> m, string key)
        {
            object v;
            if (m == null || !m.TryGetValue(key, out v) || v == null) return 0;
            // A value that cannot be converted, such as "abc", yields 0, the same as a missing
            // key.
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static bool Bool(Dictionary<string, object> m, string key, bool defaultValue)
        {
            object v;
            // Only a real JSON boolean counts; the string "true" returns defaultValue.
            if (m == null || !m.TryGetValue(key, out v) || !(v is bool)) return defaultValue;
            return (bool)v;
        }
    }
}
