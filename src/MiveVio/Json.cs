/*
 * Thin wrappers over JavaScriptSerializer that read values from parsed objects without throwing on
 * a missing key or a null object. Str turns absent values into "", and Long turns absent or
 * unconvertible values into 0, both using invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MiveVio
{
    /// <summary>Чтение JSON: объекты - Dictionary&lt;string, object&gt;, списки - object[].</summary>
    internal static class Json
    {
        public static object Parse(string text) => new JavaScriptSerializer().DeserializeObject(text);

        public static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v : null;
        }

        // Значение текстом; "" - если ключа нет (status ошибки входа бывает и числом).
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v = Get(o, key);
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> o, string key)
        {
            // A missing key yields null, which Convert.ToInt64 turns into 0. The text "12"
            // converts to 12, while non-numeric text throws and is caught as 0.
            try { return Convert.ToInt64(Get(o, key), CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }
    }
}
