/*
 * Gives one API over a SpriteRenderer, SpriteMask or UI Image. The constructor used decides which
 * of the three is wrapped, and Sprite, Enabled and FlipX forward to that component. Enabled keeps
 * its own cached flag, and flipping is done by the sign of the transform's x scale rather than a
 * renderer setting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX {
    public class DVRenderer {
        public Transform Transform { get; }
        public SpriteRenderer SpriteRenderer { get; }
        public SpriteMask SpriteMask { get; }
        public Image Image { get; }

        /// <summary>
        /// With neither flag set, the wrapped component is the SpriteRenderer.
        /// </summary>
        private readonly bool isImage;
        private readonly bool isSpriteMask;
        private bool enabled;

        public DVRenderer(SpriteRenderer spriteRenderer) {
            SpriteRenderer = spriteRenderer;
            Transform = spriteRenderer.transform;
            // The cached flag starts from the component's state at construction time.
            enabled = spriteRenderer.enabled;
        }

        public DVRenderer(SpriteMask spriteMask) {
            SpriteMask = spriteMask;
            Transform = spriteMask.transform;
            enabled = spriteMask.enabled;
            isSpriteMask = true;
        }

        public DVRenderer(Image image) {
            Image = image;
            Transform = image.transform;
            enabled = image.enabled;
            isImage = true;
        }

        public Sprite Sprite {
            get => isImage ? Image.sprite : isSpriteMask ? SpriteMask.sprite : SpriteRenderer.sprite;
            set {
                if(isImage) {
                    Image.sprite = value;
                } else if(isSpriteMask) {
                    SpriteMask.sprite = value;
                } else {
                    SpriteRenderer.sprite = value;
                }
            }
        }

        public bool Enabled {
            get => enabled;
            set {
                // The early return compares against the cached flag, so a change made directly on
                // the component is not seen here.
                if(enabled == value) {
                    return;
                }
                enabled = value;
                if(isImage) {
                    if(Image.enabled != value) {
                        Image.enabled = value;
                    }
                } else if(isSpriteMask) {
                    if(SpriteMask.enabled != value) {
                        SpriteMask.enabled = value;
                    }
                } else {
                    if(SpriteRenderer.enabled != value) {
                        SpriteRenderer.enabled = value;
                    }
                }
            }
        }

        public bool FlipX {
            get => isImage ? GetFlipTransform(Image.transform) : isSpriteMask ? GetFlipTransform(SpriteMask.transform) : GetFlipTransform(SpriteRenderer.transform);
            set {
                if(isImage) {
                    FlipTransform(Image.transform, value);
                } else if(isSpriteMask) {
                    FlipTransform(SpriteMask.transform, value);
                } else {
                    FlipTransform(SpriteRenderer.transform, value);
                }
            }
        }

        private bool GetFlipTransform(Transform transform) {
            // A negative x scale counts as flipped.
            return transform.localScale.x < 0f;
        }

        private static void FlipTransform(Transform transform, bool value) {
            Vector3 scale = transform.localScale;
            // Only the sign changes: an x scale of 2 becomes -2 when flipping and 2 again when
            // unflipping.
            scale = new Vector3((value ? -1 : 1) * Mathf.Abs(scale.x), scale.y, scale.z);
            transform.localScale = scale;
        }
    }
}
