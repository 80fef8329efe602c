/*
 * Static facade that forwards locale setup, lookups and additions straight to DVLocalization.
 */
using VALVOLIX.Localization;

namespace Torvovik
{
    public static class Locale
    {
        public static void Init(string locale)
        {
            DVLocalization.Init(locale);
        }

        public static string Get(string key)
        {
            return DVLocalization.Get(key);
        }

        public static void Add(string key, string value)
        {
            DVLocalization.Add(key, value);
        }
    }
}
