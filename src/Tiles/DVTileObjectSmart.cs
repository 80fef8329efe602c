/*
 * Chooses and starts the auto-tiling animation for a tile based on which of its eight surrounding
 * cells hold a tile it merges with. InitSpriteSmart runs the chain. CalculateTRBL builds eight
 * open-direction flags, the private GetSmartAnimation turns them into an animation id, and
 * TryGetSmartAnimation looks that id up and walks a per-id fallback list. AddSmartAnimator then
 * plays the result and writes the animation index and frame back into the tile's properties. The
 * fallback table and the fallback cursor are static state shared by all callers, and
 * InitSmartAnimations has to run before lookups so that missing ids have fallbacks.
 */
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
        /// <summary>
        /// Fallback ids keyed by the id the flags first produced. Each list is tried in order, and
        /// once it is used up the lookup moves on to SmartAnimation.NULL.
        /// </summary>
        private static readonly Dictionary<string, List<string>> SmartAnimations = new Dictionary<string, List<string>>();
        /// <summary>
        /// Guards InitSmartAnimations so the table is filled only once.
        /// </summary>
        private static bool smartAnimationsInitialized;
        /// <summary>
        /// Position in the current fallback list. The public GetSmartAnimation resets it and
        /// GetSmartFallback advances it, so one lookup must finish before the next one starts.
        /// </summary>
        private static int smartFallbackIndex;

        /// <summary>
        /// Plays the chosen animation, resuming the tile's saved frame when the same animation
        /// index was picked before. It then records the new index and frame on the tile, so a later
        /// rebuild of the same tile can restore them.
        /// </summary>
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
        /// <summary>
        /// Returns the saved frame only when the tile has a saved index (not -1) equal to the new
        /// one. Example: with saved index 3 and frame 2, picking index 3 again gives 2, while
        /// picking 5 gives -1.
        /// </summary>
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
            // A frame is kept only when both the animator and the animation have SpeedMS 0. Any
            // moving animation stores -1, so the next rebuild does not pass an old frame to Play.
            if (animatorDatum.SpeedMS == 0 && animationDatum.SpeedMS == 0)
                tile.Properties.AnimationFrameIndex = animator.FrameIndex;
            else
                tile.Properties.AnimationFrameIndex = -1;
        }
        /// <summary>
        /// Each flag is true when no mergeable tile sits in that direction, as set by
        /// CalculateTRBL: T is row + 1, R is column + 1, TR is row + 1 and column + 1, and so on.
        /// Cases are tried from most open sides to fewest and the first match wins. Four open sides
        /// give S, three give the three-letter ids, and two opposite sides give TB or RL.
        /// </summary>
        private static string GetSmartAnimation(bool T, bool R, bool B, bool L, bool BL, bool RB, bool TR, bool TL)
        {
            if (T && R && B && L) return SmartAnimation.S; // TRBL +
            if (T && R && B) return SmartAnimation.TRB;
            if (T && B && L) return SmartAnimation.TBL;
            if (T && R && L) return SmartAnimation.TRL;
            if (R && B && L) return SmartAnimation.RBL;
            if (T && B) return SmartAnimation.TB;
            if (R && L) return SmartAnimation.RL;
            // Ex corners ------------------
            if (T && R) return BL ? SmartAnimation.CTR : SmartAnimation.TR;
            if (T && L) return RB ? SmartAnimation.CTL : SmartAnimation.TL;
            if (B && L) return TR ? SmartAnimation.CBL : SmartAnimation.BL;
            if (R && B) return TL ? SmartAnimation.CRB : SmartAnimation.RB;
            // 1️⃣D ---------------------
            if (T)
            {
                // One open side: diagonal pairs pick a variant, checked in this order, and the
                // bare side id is used when no pair matches.
                if (BL && RB) return SmartAnimation.T_T; // BLRB
                if (TR && RB) return SmartAnimation.ATRH; // RBTR
                if (TL && BL) return SmartAnimation.ATLH; // BLTL
                return SmartAnimation.T;
            }
            if (R)
            {
                if (TL && BL) return SmartAnimation.T_R; // BLTL
                if (TL && TR) return SmartAnimation.ATR; // TLTR
                if (BL && RB) return SmartAnimation.ARB; // RBBL
                return SmartAnimation.R;
            }
            if (B)
            {
                if (TL && TR) return SmartAnimation.T_B; // TRTL
                if (TR && BL) return SmartAnimation.ARBH; // BLTR
                if (TL && RB) return SmartAnimation.ABLH; // RBTL
                return SmartAnimation.B;
            }
            if (L)
            {
                if (TR && RB) return SmartAnimation.T_L;
                if (TL && TR) return SmartAnimation.ATL; // TLTR
                if (BL && RB) return SmartAnimation.ABL; // RBBL
                return SmartAnimation.L;
            }
            // O D ---------------------
            if (TR && RB && BL && TL) return SmartAnimation.P; // Plane TRBL strict
            if (TR && TL && BL) return SmartAnimation.FTL;
            if (TR && TL && RB) return SmartAnimation.FTR;
            if (TL && RB && BL) return SmartAnimation.FBL;
            if (TR && RB && BL) return SmartAnimation.FRB;
            if (TL && TR) return SmartAnimation.BET; //  ||  _
            if (BL && RB) return SmartAnimation.BEB; //  -_
            if (TR && RB) return SmartAnimation.BER; // <|
            if (TL && BL) return SmartAnimation.BEL; // |>
            if (TL) return SmartAnimation.BETL; // <
            if (TR) return SmartAnimation.BETR; // _>
            if (RB) return SmartAnimation.BERB; // ^
            if (BL) return SmartAnimation.BEBL; // v
            return SmartAnimation.C;
        }
        /// <summary>
        /// Builds the id-to-datum dictionary on the first call for this animator datum and caches
        /// it on the datum. Dictionary.Add throws if two animations share an Id.
        /// </summary>
        private static bool HasSmartAnimation(DVAnimatorDatum animatorDatum, string smartAnimation)
        {
            if (animatorDatum.SmartAnimations == null)
            {
                var smartAnimations = animatorDatum.SmartAnimations = new Dictionary<string, DVAnimationDatum>();
                foreach (var datum in animatorDatum.Animations)
                    smartAnimations.Add(datum.Id, datum);
            }
            return animatorDatum.SmartAnimations.ContainsKey(smartAnimation);
        }
        /// <summary>
        /// Starts every flag true and lets CalculateTRBL clear the directions that hold mergeable
        /// neighbours. It then maps the flags to an id and resolves that id through the fallback
        /// chain. Returns the datum and its index, or (null, 0) when neither the id nor any of its
        /// fallbacks exists.
        /// </summary>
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
            // Reset here because the cursor is shared; a leftover value would skip the first
            // fallbacks of this id.
            smartFallbackIndex = 0;
            return TryGetSmartAnimation(animatorDatum, smartAnimation, smartAnimation);
        }
        public static DVAnimator InitSpriteSmart(DVTileWorld world, DVTile tile, DVRenderer dvRenderer, Sprite[] sprites,
            DVAnimatorDatum animatorDatum)
        {
            // The layer is resolved from the tile's layer number so that neighbour lookups stay on
            // that layer.
            var (animationDatum, animationIndex) = GetSmartAnimation(world, tile.Row, tile.Column, world.GetLayer(tile.Layer),
                tile.Parameters, animatorDatum);
            return AddSmartAnimator(world, tile, animatorDatum, dvRenderer, sprites, animationDatum, animationIndex);
        }
        /// <summary>
        /// Scans the 3x3 block around the cell, excluding the cell itself, and clears a flag for
        /// each mergeable neighbour found in that direction. Empty cells and non-mergeable tiles
        /// leave the flags untouched, so a cell with no mergeable neighbours keeps every flag true
        /// and maps to S.
        /// </summary>
        private static void CalculateTRBL(DVTileWorld world, int row, int column, DVTileWorldLayer layer,
            DVTileParameters parameters, DVAnimatorDatum animatorDatum,
            ref bool T, ref bool B, ref bool R, ref bool L, ref bool TR, ref bool RB, ref bool BL, ref bool TL)
        {
            var positions = world.GetRectAsPositionsFromLayer(row - 1, column - 1, row + 1, column + 1, layer, 
                pos => pos.Row != row || pos.Column != column);
            // The side animations the animator defines decide how neighbours are read. An animator
            // with only vertical or only horizontal side ids is treated as one-dimensional.
            var tAnim = HasSmartAnimation(animatorDatum, SmartAnimation.T);
            var rAnim = HasSmartAnimation(animatorDatum, SmartAnimation.R);
            var bAnim = HasSmartAnimation(animatorDatum, SmartAnimation.B);
            var lAnim = HasSmartAnimation(animatorDatum, SmartAnimation.L);
            foreach (var pos in positions)
            {
                var tile = world.Get(pos);
                if (tile != null && IsMergeable(parameters, tile.Parameters))
                {
                    if (tAnim || bAnim)
                    {
                        // Vertical-only case: only the row + 1 and row - 1 neighbours clear T and
                        // B, and any mergeable neighbour forces the horizontal and diagonal flags
                        // false. Once one is found, only TB, T, B or C can result.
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
                        // Horizontal-only case, mirrored: only the column + 1 and column - 1
                        // neighbours clear R and L. Once a mergeable neighbour is found, only RL,
                        // R, L or C can result.
                        if (!tAnim || !bAnim)
                        {
                            R &= row != pos.Row || column + 1 != pos.Column;
                            L &= row != pos.Row || column - 1 != pos.Column; ;
                            T = B = false;
                            TR = RB = BL = TL = false;
                            continue;
                        }
                    }
                    // Both axes available: each neighbour clears exactly the one flag whose offset
                    // matches its position.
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
        /// <summary>
        /// Merging is decided from the centre tile's settings. It merges when it force-merges with
        /// an always-collidable tile of another id, when both tiles are Mergeable, or when they
        /// share a TileId and the centre does not set MergeIgnoreSame. ForceMerge and
        /// MergeIgnoreSame are read only from the centre, so A merging with B does not imply B
        /// merges with A.
        /// </summary>
        private static bool IsMergeable(DVTileParameters tileParameters, DVTileParameters neighbourParameters)
        {
            return tileParameters.ForceMerge && neighbourParameters.IsAlwaysCollidable && neighbourParameters.TileId != tileParameters.TileId
                 || tileParameters.Mergeable && neighbourParameters.Mergeable
                 || neighbourParameters.TileId == tileParameters.TileId && !tileParameters.MergeIgnoreSame;
                
        }
        /// <summary>
        /// Fills the fallback table once; later calls return immediately.
        /// </summary>
        public static void InitSmartAnimations()
        {
            if (smartAnimationsInitialized) return;
            smartAnimationsInitialized = true;
            SmartAnimations[SmartAnimation.T_T] = new List<string> {SmartAnimation.T};
            SmartAnimations[SmartAnimation.T_B] = new List<string> {SmartAnimation.B};
            SmartAnimations[SmartAnimation.T_R] = new List<string> {SmartAnimation.R};
            SmartAnimations[SmartAnimation.T_L] = new List<string> {SmartAnimation.L};
            SmartAnimations[SmartAnimation.BET] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BEB] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BER] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BEL] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.P] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BETR] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BETL] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BEBL] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.BERB] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.CTR] = new List<string> {SmartAnimation.TR};
            SmartAnimations[SmartAnimation.CTL] = new List<string> {SmartAnimation.TL};
            SmartAnimations[SmartAnimation.CRB] = new List<string> {SmartAnimation.RB};
            SmartAnimations[SmartAnimation.CBL] = new List<string> {SmartAnimation.BL};
            SmartAnimations[SmartAnimation.ATR] = new List<string> {SmartAnimation.R};
            SmartAnimations[SmartAnimation.ATL] = new List<string> {SmartAnimation.L};
            SmartAnimations[SmartAnimation.ARB] = new List<string> {SmartAnimation.R};
            SmartAnimations[SmartAnimation.ABL] = new List<string> {SmartAnimation.L};
            SmartAnimations[SmartAnimation.RL] = new List<string> {SmartAnimation.S};
            // TB tries S first, then T.
            SmartAnimations[SmartAnimation.TB] = new List<string> {SmartAnimation.S, SmartAnimation.T};
            SmartAnimations[SmartAnimation.C] = new List<string> {SmartAnimation.B};
            SmartAnimations[SmartAnimation.S] = new List<string> {SmartAnimation.T};
            SmartAnimations[SmartAnimation.ATLH] = new List<string> {SmartAnimation.T};
            SmartAnimations[SmartAnimation.ATRH] = new List<string> {SmartAnimation.T};
            SmartAnimations[SmartAnimation.ARBH] = new List<string> {SmartAnimation.B};
            SmartAnimations[SmartAnimation.ABLH] = new List<string> {SmartAnimation.B};
            // Fake animations ---------
            SmartAnimations[SmartAnimation.FTL] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.FTR] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.FRB] = new List<string> {SmartAnimation.C};
            SmartAnimations[SmartAnimation.FBL] = new List<string> {SmartAnimation.C};
        }
        /// <summary>
        /// Looks up the current id and, on a miss, asks for the next fallback of the initial id
        /// rather than of the id just tried, so fallbacks do not chain. Example: BET misses, then C
        /// is tried, then the list is used up and NULL is tried, and (null, 0) is returned. C's own
        /// fallback B is never used here.
        /// </summary>
        private static (DVAnimationDatum, int) TryGetSmartAnimation(DVAnimatorDatum animatorDatum, 
            string initialSmartAnimation, string smartAnimation)
        {
            while (true)
            {
                var animation = DVTileObjectAnimator.GetByAnimationId(animatorDatum.Animations, smartAnimation);
                if (animation.Item1 != null)
                    return animation;
                // The loop ends once NULL itself has been looked up and missed.
                if (smartAnimation == SmartAnimation.NULL)
                    return (null, 0);
                smartAnimation = GetSmartFallback(initialSmartAnimation);
            }
        }
        private static string GetSmartFallback(string initialSmartAnimation)
        {
            // Ids with no entry, such as the plain sides T, R, B, L and the plain corners, log a
            // warning on a miss and go straight to NULL.
            if (!SmartAnimations.TryGetValue(initialSmartAnimation, out var fallbackList))
            {
                DVConsole.LogWarning($"[DVTileObject] SmartAnimation:{initialSmartAnimation} doesn't exist in fallbacks");
                return SmartAnimation.NULL;
            }
            var result = smartFallbackIndex < fallbackList.Count ? fallbackList[smartFallbackIndex] : SmartAnimation.NULL;
            smartFallbackIndex++;
            return result;
        }
    }
}
