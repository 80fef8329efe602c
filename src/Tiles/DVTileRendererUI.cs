/*
 * Builds a UI preview of a tile from its parameters and optional properties, drawing each sprite
 * part as an Image under a masking child object. Init resizes the root RectTransform to 32 px per
 * tile cell, hides every cached part, and then reuses or creates one part per cell through
 * GetOrAddTilePart. RefreshTilePart applies sprite, colour, rotation and flip, and positions each
 * part from the root size set earlier. Part GameObjects are cached by index across Init calls, so
 * a later Init with fewer parts leaves the extra ones inactive.
 */
using Data;
using VALVOLIX;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Tiles
{
    public class DVTileRendererUI : MonoBehaviour
    {
        public DVTileParameters Parameters { get; set; }
        public DVTileProperties Properties { get; set; }

        /// <summary>
        /// Part objects indexed by part number; each one holds a mask Image with a child named
        /// "Image" that GetAndRefreshTilePart finds by that name.
        /// </summary>
        private readonly List<GameObject> tileParts = new List<GameObject>();
        private RectTransform rectTransform;
        private ItemDatum itemDatum;
        private byte alpha;

        /// <summary>
        /// Properties may be null, and the part refresh code then falls back to parameter values, 0
        /// rotation and no flip. ignoreManyParts draws only a single 32×32 cell even for a
        /// multi-part tile.
        /// </summary>
        public void Init(DVTileParameters parameters, DVTileProperties properties = null, byte alpha = 255, bool ignoreManyParts = false)
        {
            Parameters = parameters;
            Properties = properties;
            itemDatum = TileData.Get(parameters.TileId);
            this.alpha = alpha;
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }
            // Hiding every cached part first means that only the parts refreshed by this call stay
            // visible.
            foreach (GameObject tilePart in tileParts)
            {
                tilePart.SetActive(false);
            }
            if (!parameters.HasManyParts || ignoreManyParts)
            {
                rectTransform.sizeDelta = new Vector2(32, 32);
                GetOrAddTilePart(0, parameters);
            }
            else
            {
                // Parts are read row by row, so partIndex = y * Width + x; a 3×2 tile reads
                // Parts[0..5], and the cell at x=1, y=1 uses Parts[4]. Parts needs at least Width
                // * Height entries.
                rectTransform.sizeDelta = new Vector2(parameters.Width * 32, parameters.Height * 32);
                int partIndex = 0;
                for (int y = 0; y < parameters.Height; ++y)
                {
                    for (int x = 0; x < parameters.Width; ++x)
                    {
                        BaseDVTileParameters baseTileParameters = parameters.Parts[partIndex];
                        GetOrAddTilePart(partIndex, baseTileParameters, x, y);
                        partIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the cached part at partIndex if it exists, or else appends a new one. Appending
        /// only fits when partIndex equals tileParts.Count, which holds because Init visits indices
        /// in order from 0.
        /// </summary>
        private void GetOrAddTilePart(int partIndex, BaseDVTileParameters baseTileParameters, int partXOffset = 0, int partYOffset = 0)
        {
            if (tileParts.Count > partIndex)
            {
                GetAndRefreshTilePart(partIndex, baseTileParameters, partXOffset, partYOffset);
                return;
            }
            AddAndRefreshTilePart(baseTileParameters, partXOffset, partYOffset);
        }

        private void AddAndRefreshTilePart(BaseDVTileParameters baseTileParameters, int partXOffset, int partYOffset)
        {
            // create a GameObject that is used for masking
            GameObject tilePart = new GameObject("Part");
            var maskRectTransform = tilePart.AddComponent<RectTransform>();
            maskRectTransform.SetParent(transform, false);

            var mask = tilePart.AddComponent<Mask>();
            // The mask sprite clips the child image without being drawn itself; maskable is false
            // so the mask image is not clipped.
            mask.showMaskGraphic = false;

            var colorImg = tilePart.AddComponent<Image>();
            colorImg.sprite = DVResources<Sprite>.LoadAll("Art/bg_tile_mask")[0];
            colorImg.maskable = false;

            GameObject childObject = new GameObject("Image");
            RectTransform imgRectTransform = childObject.AddComponent<RectTransform>();
            imgRectTransform.SetParent(tilePart.transform, false);

            var img = childObject.AddComponent<Image>();

            RefreshTilePart(baseTileParameters, partXOffset, partYOffset, img, colorImg, maskRectTransform, imgRectTransform);
            tileParts.Add(tilePart);
        }

        private void GetAndRefreshTilePart(int partIndex, BaseDVTileParameters baseTileParameters, int partXOffset, int partYOffset)
        {
            GameObject tilePart = tileParts[partIndex];
            RectTransform maskRectTransform = tilePart.GetComponent<RectTransform>();
            Image colorImg = tilePart.GetComponent<Image>();
            Image img = tilePart.transform.Find("Image").GetComponent<Image>();
            RectTransform imgRectTransform = img.GetComponent<RectTransform>();
            RefreshTilePart(baseTileParameters, partXOffset, partYOffset, img, colorImg, maskRectTransform, imgRectTransform);
            tilePart.SetActive(true);
        }

        /// <summary>
        /// RefreshTilePart uses the root's sizeDelta, so Init must set that size before it
        /// refreshes any part.
        /// </summary>
        private void RefreshTilePart(BaseDVTileParameters baseTileParameters, int partXOffset, int partYOffset, Image img, Image maskImage, RectTransform maskRectTransform, RectTransform imgRectTransform)
        {
            // A frame index from Properties other than -1 overrides the part's ArtDisplayIndex.
            Sprite displaySprite = GetTileDisplaySprite(Parameters.GetFullArtPath(this.itemDatum.Art), Properties != null && Properties.AnimationFrameIndex != -1 ? Properties.AnimationFrameIndex : baseTileParameters.ArtDisplayIndex);
            img.sprite = displaySprite;
            img.color = DVTile.GetColor(baseTileParameters, Properties, alpha);
            img.raycastTarget = false;
            maskRectTransform.localRotation = Quaternion.Euler(0, 0, Properties?.Rotation ?? 0); // from degrees to quaternion
            maskRectTransform.localScale = new Vector3(Properties != null && Properties.FlipX ? -1 : 1, 1, 1);

            // Null Properties gives false here, so the mask image is disabled.
            maskImage.enabled = Properties?.EditorLayer == 2;

            Vector2 spriteSizeDelta = new Vector2(displaySprite.rect.width, displaySprite.rect.height);
            maskRectTransform.sizeDelta = imgRectTransform.sizeDelta = spriteSizeDelta;

            // Extra sprite size beyond 32 px on each side is split in half. A 48×48 sprite gives
            // 8, which moves its centre up and right by 8 so its lower-left corner lines up with
            // the cell.
            Vector2 spriteSizeSurplus = new Vector2((spriteSizeDelta.x - 32) / 2, (spriteSizeDelta.y - 32) / 2);
            Vector2 sizeDelta = rectTransform.sizeDelta;

            // Centres the cell grid on the root: in a 64×32 root, x = 0 gives 0 - 16 = -16 and x =
            // 1 gives 32 - 16 = 16, before the sprite surplus is added.
            maskRectTransform.localPosition = new Vector2(
                partXOffset * 32 - (sizeDelta.x - 32) / 2 + spriteSizeSurplus.x,
                partYOffset * 32 - (sizeDelta.y - 32) / 2 + spriteSizeSurplus.y
            );
        }

        /// <summary>
        /// Falls back to the "Art/error" sprite when no sprites load or the index is past the end
        /// of the array.
        /// </summary>
        public static Sprite GetTileDisplaySprite(string fullArtPath, int artDisplayIndex)
        {
            Sprite[] sprites = DVTileObjectAnimator.LoadSprites(fullArtPath);
            if (sprites != null && artDisplayIndex < sprites.Length)
            {
                return sprites[artDisplayIndex];
            }
            return DVResources<Sprite>.Load("Art/error");
        }

        /// <summary>
        /// Takes y before x, and treats 32 px as one world unit. A 2×1 tile moves right by (64/32 -
        /// 1)/2 = 0.5, so its centre sits between its two cells.
        /// </summary>
        public void SetWorldPosition(float y, float x)
        {
            Vector2 sizeDelta = rectTransform.sizeDelta;
            transform.position = new Vector2(
                x + ((sizeDelta.x / 32f) - 1) / 2,
                y + ((sizeDelta.y / 32f) - 1) / 2
            );
        }
    }
}
