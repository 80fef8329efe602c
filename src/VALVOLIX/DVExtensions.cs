/*
 * Extension methods on string and object that pass straight through to DVDataCompressor and
 * DVJson, so calls read as text.Compress() or obj.ToJson().
 */
using VALVOLIX.IO;

namespace VALVOLIX
{
    public static class DVExtensions
    {
        public static byte[] Compress(this string text)
        {
            return DVDataCompressor.Compress(text);
        }

        public static T FromJson<T>(this string json)
        {
            return DVJson.FromJson<T>(json);
        }

        public static string ToJson(this object obj)
        {
            return DVJson.ToJson(obj);
        }

        public static string ToJsonWrapped(this object obj, string wrapper)
        {
            return DVJson.ToJsonWrapped(obj, wrapper);
        }
    }
}
