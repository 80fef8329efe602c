/*
 * Converts between 0xRRGGBB integers, Color32 values and "#RRGGBBAA" strings, and wraps text in
 * rich-text color tags.
 */
using UnityEngine;

namespace VALVOLIX.Utils {
    public static class ColorUtils {
        public static Color32 HexToColor(uint hex, byte a = 0xFF) {
            // The top byte is ignored; 0xFF8000 gives r 255, g 128, b 0.
            byte r = (byte)((hex >> 16) & 0xFF);
            byte g = (byte)((hex >> 8) & 0xFF);
            byte b = (byte)(hex & 0xFF);
            return new Color32(r, g, b, a);
        }

        public static string ColorToHexString(Color32 color) {
            return HexToString(color.r, color.g, color.b, color.a);
        }

        public static string HexToString(uint hex) {
            byte r = (byte)((hex >> 16) & 0xFF);
            byte g = (byte)((hex >> 8) & 0xFF);
            byte b = (byte)(hex & 0xFF);
            return HexToString(r, g, b, 0xFF);
        }

        public static string HexToString(byte r, byte g, byte b, byte a) {
            // Each channel becomes two uppercase hex digits, so (255,128,0,255) becomes
            // "#FF8000FF".
            return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
        }

        public static Color32 GetAlpha(Color32 color, byte a) {
            return new Color32(color.r, color.g, color.b, a);
        }

        public static Color32 GetAlpha(Color32 color, int a) {
            return GetAlpha(color, (byte)a);
        }

        public static string RichTextColorWrap(this string text, uint hex) {
            // Alpha is always FF in the tag built here.
            return "<color=" + HexToString(hex) + ">" + text + "</color>";
        }
    }
}
