/*
 * Wraps JavaScriptSerializer with a 16 MB length cap to parse and write JSON, and looks up a
 * dictionary value as invariant-culture text, giving an empty string when missing or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ObriTro {
    static class Json {
        public static object Parse(string text) { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(text); }
        public static string Write(object obj) { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(obj); }
        public static string Str(IDictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
    }
}
