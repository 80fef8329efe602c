using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.Data;
using Data;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Tiles
{
    public static class DVTileObjectSmart
    {
        private static readonly Dictionary<string, List<string>> SmartAnimations = new Dictionary<string, List<string>>();
        private static bool smartAnimationsInitialized;
        private static int smartFallbackIndex;

        private static DVAnimator AddSmartAnimator(DVTileWorld world, DVTile tile, DVAnimatorDatum animatorDatum,
            DVRenderer dvRenderer, Sprite[] sprites, DVAnimationDatum animationDatum, int animationIndex)
        {
            var animationFrameIndex = GetAnimatorAnimationFrameIndex(tile, animationIndex);
            var animator = CreateAndPlayAnimator(world, animatorDatum, dvRenderer, sprites, animationDatum, animationFrameIndex);
            RefreshAnimatorAnimation(tile, animatorDatum, animationDatum, animationIndex, animator);
            return animator;
        }
        public static DVAnimator CreateAndPlayAnimator(DVTileWorld world, DVAnimatorDatum animatorDatum,
            DVRenderer dvRenderer, Sprite[] sprites, DVAnimationDatum animationDatum, int animationFrameIndex)
        {
            var animator = new DVAnimator(dvRenderer, sprites, animatorDatum);
            animator.Play(animationDatum, world.Time, animationFrameIndex);
            return animator;
        }
        private static int GetAnimatorAnimationFrameIndex(DVTile tile, int animationIndex)
        {
            if (tile.Properties.AnimationIndex != -1 && animationIndex == tile.Properties.AnimationIndex)
                return tile.Properties.AnimationFrameIndex;
            return -1;
        }
        private static void RefreshAnimatorAnimation(DVTile tile, DVAnimatorDatum animatorDatum,
            DVAnimationDatum animationDatum, int animationIndex, DVAnimator animator)
        {
            tile.Properties.AnimationIndex = animationIndex;
            if (animatorDatum.SpeedMS == 0 && animationDatum.SpeedMS == 0)
                tile.Properties.AnimationFrameIndex = animator.FrameIndex;
            else
                tile.Properties.AnimationFrameIndex = -1;
        }
        private static string GetSmartAnimation(bool T, bool R, bool B, bool L, bool BL, bool RB, bool TR, bool TL)
        {
            if (T && R && B && L) return "S"; // TRBL +
            if (T && R && B) return "TRB";
            if (T && B && L) return "TBL";
            if (T && R && L) return "TRL";
            if (R && B && L) return "RBL";
            if (T && B) return "TB";
            if (R && L) return "RL";
            // Ex corners ------------------
            if (T && R) return BL ? "CTR" : "TR";
            if (T && L) return RB ? "CTL" : "TL";
            if (B && L) return TR ? "CBL" : "BL";
            if (R && B) return TL ? "CRB" : "RB";
            // 1️⃣D ---------------------
            if (T)
            {
                if (BL && RB) return "T_T"; // BLRB
                if (TR && RB) return "ATRH"; // RBTR
                if (TL && BL) return "ATLH"; // BLTL
                return "T";
            }
            if (R)
            {
                if (TL && BL) return "T_R"; // BLTL
                if (TL && TR) return "ATR"; // TLTR
                if (BL && RB) return "ARB"; // RBBL
                return "R";
            }
            if (B)
            {
                if (TL && TR) return "T_B"; // TRTL
                if (TR && BL) return "ARBH"; // BLTR
                if (TL && RB) return "ABLH"; // RBTL
                return "B";
            }
            if (L)
            {
                if (TR && RB) return "T_L";
                if (TL && TR) return "ATL"; // TLTR
                if (BL && RB) return "ABL"; // RBBL
                return "L";
            }
            // O D ---------------------
            if (TR && RB && BL && TL) return "P"; // Plane TRBL strict
            if (TR && TL && BL) return "FTL";
            if (TR && TL && RB) return "FTR";
            if (TL && RB && BL) return "FBL";
            if (TR && RB && BL) return "FRB";
            if (TL && TR) return "BET"; //  ||  _
            if (BL && RB) return "BEB"; //  -_
            if (TR && RB) return "BER"; // <|
            if (TL && BL) return "BEL"; // |>
            if (TL) return "BETL"; // <
            if (TR) return "BETR"; // _>
            if (RB) return "BERB"; // ^
            if (BL) return "BEBL"; // v
            return "C";
        }
        private static bool HasSmartAnimation(DVAnimatorDatum animatorDatum, string smartAnimation)
        {
            if (animatorDatum.SmartAnimations == null)
            {
                var d = animatorDatum.SmartAnimations = new Dictionary<string, DVAnimationDatum>();
                foreach (var datum in animatorDatum.Animations)
                    d.Add(datum.Id, datum);
            }
            return animatorDatum.SmartAnimations.ContainsKey(smartAnimation);
        }
        public static (DVAnimationDatum, int) GetSmartAnimation(DVTileWorld world, int row, int column, DVTileWorldLayer layer,
            DVTileParameters parameters, DVAnimatorDatum animatorDatum)
        {
            bool T = true;
            bool B = true;
            bool R = true;
            bool L = true;
            bool TR = true;
            bool RB = true;
            bool BL = true;
            bool TL = true;
            CalculateTRBL(world, row, column, layer, parameters, animatorDatum, ref T, ref B, ref R, ref L,
                ref TR, ref RB, ref BL, ref TL);
            var smartAnimation = GetSmartAnimation(T, R, B, L, BL, RB, TR, TL);
            smartFallbackIndex = 0;
            return TryGetSmartAnimation(animatorDatum, smartAnimation, smartAnimation);
        }
        public static DVAnimator InitSpriteSmart(DVTileWorld world, DVTile tile, DVRenderer dvRenderer, Sprite[] sprites,
            DVAnimatorDatum animatorDatum)
        {
            var (animationDatum, animationFrameIndex) = GetSmartAnimation(world, tile.Row, tile.Column, world.GetLayer(tile.Layer),
                tile.Parameters, animatorDatum);
            return AddSmartAnimator(world, tile, animatorDatum, dvRenderer, sprites, animationDatum, animationFrameIndex);
        }
        private static void CalculateTRBL(DVTileWorld world, int row, int column, DVTileWorldLayer layer,
            DVTileParameters parameters, DVAnimatorDatum animatorDatum,
            ref bool T, ref bool B, ref bool R, ref bool L, ref bool TR, ref bool RB, ref bool BL, ref bool TL)
        {
            var positions = world.GetRectAsPositionsFromLayer(row - 1, column - 1, row + 1, column + 1, layer, 
                pos => pos.Row != row || pos.Column != column);
            var tAnim = HasSmartAnimation(animatorDatum, "T");
            var rAnim = HasSmartAnimation(animatorDatum, "R");
            var bAnim = HasSmartAnimation(animatorDatum, "B");
            var lAnim = HasSmartAnimation(animatorDatum, "L");
            foreach (var pos in positions)
            {
                var tile = world.Get(pos);
                if (tile != null && IsMergeable(parameters, tile.Parameters))
                {
                    if (tAnim || bAnim)
                    {
                        if (!lAnim || !rAnim)
                        {
                            T &= row + 1 != pos.Row || column != pos.Column;
                            B &= row - 1 != pos.Row || column != pos.Column;
                            R = L = false;
                            TR = RB = BL = TL = false;
                            continue;
                        }
                    }
                    if (lAnim || rAnim)
                    {
                        if (!tAnim || !bAnim)
                        {
                            R &= row != pos.Row || column + 1 != pos.Column;
                            L &= row != pos.Row || column - 1 != pos.Column; ;
                            T = B = false;
                            TR = RB = BL = TL = false;
                            continue;
                        }
                    }
                    T &= row + 1 != pos.Row || column != pos.Column;
                    B &= row - 1 != pos.Row || column != pos.Column;
                    R &= row != pos.Row || column + 1 != pos.Column;
                    L &= row != pos.Row || column - 1 != pos.Column;
                    TR &= row + 1 != pos.Row || column + 1 != pos.Column;
                    RB &= row - 1 != pos.Row || column + 1 != pos.Column;
                    BL &= row - 1 != pos.Row || column - 1 != pos.Column;
                    TL &= row + 1 != pos.Row || column - 1 != pos.Column;
                }
            }
        }
        private static bool IsMergeable(DVTileParameters tileParameters, DVTileParameters tParameters)
        {
            return tileParameters.ForceMerge && tParameters.IsAlwaysCollidable && tParameters.TileId != tileParameters.TileId
                 || tileParameters.Mergeable && tParameters.Mergeable
                 || tParameters.TileId == tileParameters.TileId && !tileParameters.MergeIgnoreSame;
                
        }
        public static void InitSmartAnimations()
        {
            if (smartAnimationsInitialized) return;
            smartAnimationsInitialized = true;
            SmartAnimations["T_T"] = new List<string> {"T"};
            SmartAnimations["T_B"] = new List<string> {"B"};
            SmartAnimations["T_R"] = new List<string> {"R"};
            SmartAnimations["T_L"] = new List<string> {"L"};
            SmartAnimations["BET"] = new List<string> {"C"};
            SmartAnimations["BEB"] = new List<string> {"C"};
            SmartAnimations["BER"] = new List<string> {"C"};
            SmartAnimations["BEL"] = new List<string> {"C"};
            SmartAnimations["P"] = new List<string> {"C"};
            SmartAnimations["BETR"] = new List<string> {"C"};
            SmartAnimations["BETL"] = new List<string> {"C"};
            SmartAnimations["BEBL"] = new List<string> {"C"};
            SmartAnimations["BERB"] = new List<string> {"C"};
            SmartAnimations["CTR"] = new List<string> {"TR"};
            SmartAnimations["CTL"] = new List<string> {"TL"};
            SmartAnimations["CRB"] = new List<string> {"RB"};
            SmartAnimations["CBL"] = new List<string> {"BL"};
            SmartAnimations["ATR"] = new List<string> {"R"};
            SmartAnimations["ATL"] = new List<string> {"L"};
            SmartAnimations["ARB"] = new List<string> {"R"};
            SmartAnimations["ABL"] = new List<string> {"L"};
            SmartAnimations["RL"] = new List<string> {"S"};
            SmartAnimations["TB"] = new List<string> {"S", "T"};
            SmartAnimations["C"] = new List<string> {"B"};
            SmartAnimations["S"] = new List<string> {"T"};
            SmartAnimations["ATLH"] = new List<string> {"T"};
            SmartAnimations["ATRH"] = new List<string> {"T"};
            SmartAnimations["ARBH"] = new List<string> {"B"};
            SmartAnimations["ABLH"] = new List<string> {"B"};
            // Fake animations ---------
            SmartAnimations["FTL"] = new List<string> {"C"};
            SmartAnimations["FTR"] = new List<string> {"C"};
            SmartAnimations["FRB"] = new List<string> {"C"};
            SmartAnimations["FBL"] = new List<string> {"C"};
        }
        private static (DVAnimationDatum, int) TryGetSmartAnimation(DVAnimatorDatum animatorDatum, 
            string initialSmartAnimation, string smartAnimation)
        {
            while (true)
            {
                var ret = DVTileObjectAnimator.GetByAnimationId(animatorDatum.Animations, smartAnimation);
                if (ret.Item1 != null)
                    return ret;
                if (smartAnimation == "NULL")
                    return (null, 0);
                smartAnimation = GetSmartFallback(initialSmartAnimation);
            }
        }
        private static string GetSmartFallback(string initialSmartAnimation)
        {
            if (!SmartAnimations.TryGetValue(initialSmartAnimation, out var fallbackList))
            {
                DVConsole.LogWarning($"[DVTileObject] SmartAnimation:{initialSmartAnimation} doesn't exist in fallbacks");
                return "NULL";
            }
            var result = smartFallbackIndex < fallbackList.Count ? fallbackList[smartFallbackIndex] : "NULL";
            smartFallbackIndex++;
            return result;
        }
    }
}
