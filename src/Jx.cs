/*
 * Reads values out of parsed JSON objects and arrays, returning null, an empty list or the
 * caller's default instead of throwing when a key is missing or holds the wrong type.
 */
using System.Collections.Generic;

namespace PetCompanion
{
    // The fields MiniJSON gives back, with a default for when a key is not
    // there or holds the wrong kind of thing.
    internal static class Jx
    {
        internal static Dictionary<string, object> O(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        internal static List<object> A(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            // Returns a new empty list rather than null, so callers can loop over the result
            // without a check.
            return d != null && d.TryGetValue(key, out v) && v is List<object> l ? l : new List<object>();
        }
        internal static float N(object v, float def = 0f)
        {
            // Only a boxed double is read; any other type gives def.
            return v is double ? (float)(double)v : def;
        }
        internal static float F(object o, string key, float def)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? N(v, def) : def;
        }
        internal static int I(object o, string key, int def)
        {
            var d = o as Dictionary<string, object>;
            object v;
            // The cast drops the fraction toward zero, so 2.9 gives 2 and -2.9 gives -2.
            return d != null && d.TryGetValue(key, out v) && v is double ? (int)(double)v : def;
        }
        internal static string S(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }
        internal static Dictionary<string, object> At(List<object> l, int i)
        {
            // An index out of range, or an element that is not an object, gives null.
            return i >= 0 && i < l.Count ? l[i] as Dictionary<string, object> : null;
        }
    }
}
