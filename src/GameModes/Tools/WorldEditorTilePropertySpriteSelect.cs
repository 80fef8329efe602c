/*
 * A property row offering one sprite button per entry in values; clicking a button applies that
 * entry to every selected tile. The row comes from Pool and the buttons from ButtonsPool. Buttons
 * are placed under the row's Buttons child in creation order, tracked by SiblingIndex. They use
 * the first selected tile's art and animator settings and show either a static sprite or an
 * animation that runs while the component is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.UI;
using Tiles;
using Data;

namespace GameModes.Tools
{
    public class WorldEditorTilePropertySpriteSelect : IWorldEditorTileProperty
    {
        public GameObject GameObject { get; }

        public static DVPurgeableGameObjectPool Pool { get; private set; }
        public static DVPurgeableGameObjectPool ButtonsPool { get; private set; }
        public static void InitPool(GameObject resource, GameObject resourceButton)
        {
            Pool = new DVPurgeableGameObjectPool(resource)
            {
                InitHandler = (GameObject go) =>
                {
                    go.transform.SetParent(WorldEditorTilePropertiesManager.TilePropertiesHolder, false);
                }
            };
            // The button pool has no InitHandler, because InitButton parents each button under the
            // row itself.
            ButtonsPool = new DVPurgeableGameObjectPool(resourceButton);
        }

        public int SiblingIndex { get; }

        public WorldEditorTilePropertySpriteSelect(string propertyName, List<DVTileBase> selectedTiles, System.Array values, Action<WorldEditorTilePropertyAnimator, object> spriteSelectButtonInit, Action<DVTileBase, object, WorldEditorTilePropertyAnimator> onClick, bool animated = false)
        {
            GameObject = Pool.Get();
            GameObject.transform.Find("Label").GetComponent<Text>().text = propertyName;

            if (values == null)
                return;

            for (int i = 0, l = values.Length; i < l; i++)
            {
                object value = values.GetValue(i);
                if (animated)
                {
                    DVAnimationDatum datum = (DVAnimationDatum)value;
                    // When both the first tile's animator and this datum have speed 0, the
                    // animation is static, so each frame gets its own button. For example, 3
                    // frames give 3 buttons and raise SiblingIndex by 3; any other speed gives one
                    // animated button.
                    if (selectedTiles[0].Parameters.Animator.SpeedMS == 0 && datum.SpeedMS == 0)
                    {
                        for (int j = 0, k = datum.Frames.Length; j < k; j++)
                        {
                            WorldEditorTilePropertyAnimator tilePropertyAnimatorButton = InitButton(selectedTiles, datum, null, onClick, true, SiblingIndex);
                            // The component is disabled so Update never moves the frame on. Play
                            // is given frame index j, and UpdateDirty is called once so the button
                            // shows that frame; the caller's init callback is skipped for these
                            // buttons.
                            tilePropertyAnimatorButton.enabled = false;
                            tilePropertyAnimatorButton.Animator.Play(datum, 0, j);
                            tilePropertyAnimatorButton.Animator.UpdateDirty();
                            ++SiblingIndex;
                        }
                    }
                    else
                    {
                        InitButton(selectedTiles, datum, spriteSelectButtonInit, onClick, true, SiblingIndex);
                        ++SiblingIndex;
                    }
                }
                else
                {
                    InitButton(selectedTiles, value, spriteSelectButtonInit, onClick, false, SiblingIndex);
                    ++SiblingIndex;
                }
            }
        }

        /// <summary>
        /// Builds one button from the first selected tile's art and animator data. Its click
        /// applies value to every selected tile, it is placed at siblingIndex under Buttons, and
        /// the optional init callback runs on it.
        /// </summary>
        WorldEditorTilePropertyAnimator InitButton(List<DVTileBase> selectedTiles, object value, Action<WorldEditorTilePropertyAnimator, object> spriteSelectButtonInit, Action<DVTileBase, object, WorldEditorTilePropertyAnimator> onClick, bool animated, int siblingIndex)
        {
            DVTileBase selectedTile = selectedTiles[0];
            DVTileParameters parameters = selectedTile.Parameters;
            WorldEditorTilePropertyAnimator tilePropertyAnimator = AddSpriteSelectButton(
                DVTileObjectAnimator.LoadSprites(parameters.GetFullArtPath(TileData.Get(selectedTile.Id).Art)),
                parameters.Animator,
                animated,
                selectedTile
            );
            AddSpriteSelectButtonListener(tilePropertyAnimator, () =>
            {
                foreach (DVTileBase tile in selectedTiles)
                    onClick(tile, value, tilePropertyAnimator);
            });
            tilePropertyAnimator.transform.SetParent(GameObject.transform.Find("Buttons"), false);
            tilePropertyAnimator.transform.SetSiblingIndex(siblingIndex);

            if (spriteSelectButtonInit != null)
                spriteSelectButtonInit(tilePropertyAnimator, value);

            // Only animated buttons get an Animator, so only they are enabled for Update to sync.
            tilePropertyAnimator.enabled = animated;

            return tilePropertyAnimator;
        }

        WorldEditorTilePropertyAnimator AddSpriteSelectButton(Sprite[] sprites, DVAnimatorDatum animatorDatum, bool animated, DVTileBase tile)
        {
            GameObject go = ButtonsPool.Get();
            WorldEditorTilePropertyAnimator tilePropertyAnimatorButton = go.GetComponent<WorldEditorTilePropertyAnimator>();
            Image image = tilePropertyAnimatorButton.Image;
            // Pooled buttons are reused, so color and rotation are reset before use.
            image.color = Color.white;
            go.transform.localRotation = Quaternion.identity;

            // Animated buttons play the loaded sprites through a new DVAnimator on the image.
            // Static ones show the tile's display sprite chosen by ArtDisplayIndex.
            if (animated)
                tilePropertyAnimatorButton.Animator = new DVAnimator(new DVRenderer(image), sprites, animatorDatum);
            else
                image.sprite = DVTileRendererUI.GetTileDisplaySprite(tile.Parameters.GetFullArtPath(TileData.Get(tile.Id).Art), tile.Parameters.ArtDisplayIndex);

            return tilePropertyAnimatorButton;
        }

        void AddSpriteSelectButtonListener(WorldEditorTilePropertyAnimator tilePropertyAnimator, UnityEngine.Events.UnityAction listener)
        {
            Button button = tilePropertyAnimator.Button;
            // Handlers from a previous use of this pooled button are removed, so a click applies
            // only the current value.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(listener);
        }
    }
}
