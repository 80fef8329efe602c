/*
 * String constants whose values equal their own identifiers, so callers can refer to a name
 * instead of typing raw text. Because these are const fields, their values are copied into calling
 * code at compile time, and any edit here needs those callers rebuilt.
 */
using UnityEngine;

namespace Tiles {
    public static class SmartAnimation {
        /// <summary>
        /// NULL is the four-letter string, not a null reference, so a null check will never match
        /// it.
        /// </summary>
        public const string NULL = "NULL";

        public const string C = "C";
        public const string S = "S";

        /// <summary>
        /// Each three-letter member combines three of T, R, B and L and leaves out a different
        /// letter.
        /// </summary>
        public const string TRB = "TRB";
        public const string TBL = "TBL";
        public const string TRL = "TRL";
        public const string RBL = "RBL";

        /// <summary>
        /// These cover all six pairs and the four single letters drawn from T, R, B and L.
        /// </summary>
        public const string TB = "TB";
        public const string TR = "TR";
        public const string TL = "TL";
        public const string BL = "BL";
        public const string RB = "RB";
        public const string RL = "RL";
        public const string T = "T";
        public const string R = "R";
        public const string B = "B";
        public const string L = "L";

        /// <summary>
        /// Each C-prefixed member adds C to one of the pairs RB, BL, TR or TL.
        /// </summary>
        public const string CRB = "CRB";
        public const string CBL = "CBL";
        public const string CTR = "CTR";
        public const string CTL = "CTL";

        public const string BETL = "BETL";
        public const string BETR = "BETR";
        public const string T_T = "T_T";
        public const string T_R = "T_R";
        public const string T_B = "T_B";
        public const string T_L = "T_L";
        public const string BET = "BET";
        public const string BEB = "BEB";
        public const string BER = "BER";
        public const string BEL = "BEL";
        public const string BEBL = "BEBL";
        public const string BERB = "BERB";

        public const string P = "P";

        public const string ATR = "ATR";
        public const string ATL = "ATL";
        public const string ARB = "ARB";
        public const string ABL = "ABL";

        /// <summary>
        /// The H-suffixed members mirror ATR, ATL, ARB and ABL one for one.
        /// </summary>
        public const string ATRH = "ATRH";
        public const string ATLH = "ATLH";
        public const string ARBH = "ARBH";
        public const string ABLH = "ABLH";

        public const string FTL = "FTL";
        public const string FTR = "FTR";
        public const string FRB = "FRB";
        public const string FBL = "FBL";
    }
}
