/*
 * Parses the process command line once into a key/value dictionary and offers an integer lookup on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALVOLIX.Utils {
    public static class DVCL {
        private static string[] CommandLineArgs { get; set; }
        private static Dictionary<string, string> dict;

        public static Dictionary<string, string> AsDictionary {
            get {
                if(dict != null) {
                    return dict;
                }
                if(CommandLineArgs == null) {
                    // The first entry is the program path, and it lands in the dictionary as a
                    // flag like any bare argument.
                    CommandLineArgs = Environment.GetCommandLineArgs();
                }
                dict = new Dictionary<string, string>(CommandLineArgs.Length);
                for(int i = 0, length = CommandLineArgs.Length; i < length; i++) {
                    var arg = CommandLineArgs[i];

                    if(arg.Contains('=')) {
                        // Splits only at the first '=': "port=7777" maps port to "7777" and
                        // "a=b=c" maps a to "b=c"; a repeated key keeps the last value.
                        var keyValue = arg.Split('=', 2);
                        dict[keyValue[0]] = keyValue[1];
                    } else {
                        // Bare arguments are stored as the string "True".
                        dict[arg] = true.ToString();
                    }
                }
                return dict;
            }
        }

        public static bool TryGetValueAndIntParse(string arg, out int result) {
            if(AsDictionary.TryGetValue(arg, out var val)) {
                if(int.TryParse(val, out result)) {
                    return true;
                }
            }
            // Missing keys and non-integer values both give false with result 0.
            result = 0;
            return false;
        }
    }
}
