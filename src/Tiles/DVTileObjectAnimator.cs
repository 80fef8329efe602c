/*
 * Draws one tile object through Unity SpriteRenderers on child objects named by animator id. It
 * sets up one or two renderers, plus a third for a warning icon when the tile is broken. Color,
 * rotation, flip, position and sorting order come from the tile's properties and parameters, and
 * then an animator is chosen: one-frame, plain, smart or error. Init, InitAsRenderer and
 * InitAsBackground each reset and rebuild the renderers through InitAnimatorAsRenderer, then
 * record the tile id so LoadSprites can reuse its cached sprite array while the id is unchanged.
 * Update advances the animators each tick, and the first tick after a reset runs a one-time setup.
 * Materials sit in static caches keyed by tile id, so renderers share them unless they take their
 * own instance for a shader color or mask.
 */
using System.Collections.Generic;
using System.Linq;
using BeardedManStudios.Threading;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using JetBrains.Annotations;
using UnityEngine;

namespace Tiles
{
    public class DVTileObjectAnimator
    {
        public const string ArtPath = "Art/Tiles/";
        
        /// <summary>
        /// Sprite array cached by LoadSprites for the tile id held in PreviousTileId;
        /// RemoveAnimator nulls it so the next load reads from resources again.
        /// </summary>
        private Sprite[] previousSprites;
        /// <summary>
        /// Per-renderer material instance taken from SpriteRenderer.material when a shader color or
        /// mask texture is set; ResetAnimators destroys it and restores the cached shared material.
        /// </summary>
        private Material ownMaterial;
        /// <summary>
        /// 32x32 texture built by AddSpriteMask, destroyed together with ownMaterial on reset.
        /// </summary>
        private Texture2D maskTexture;

        /// <summary>
        /// Selects which static cache GetMaterial uses and whether RefreshColor writes color into
        /// the material or the renderer tint; every public init method sets it before building
        /// renderers.
        /// </summary>
        private bool useShader;
        /// <summary>
        /// Set by ResetAnimators so the next UpdateAnimator call runs its one-time setup.
        /// </summary>
        private bool firstUpdate;

        private DVTileObject TileObject { get; }
        private DVTile Tile => TileObject.Tile;
        private DVTileParameters TileParameters => TileObject.TileParameters;
        private DVTileWorld World => TileObject.World;
        private ItemDatum ItemDatum => TileData.Get(Tile.Id);

        /// <summary>
        /// Shared by all instances and keyed by tile id; GetMaterial adds an entry on first request
        /// and nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();

        private static readonly Dictionary<int, Material> MaterialsWithShader = new Dictionary<int, Material>();
        private readonly int shaderColor = Shader.PropertyToID("_Color");
        private readonly int shaderLightBackground = Shader.PropertyToID ("_Light_bg");
        private readonly int shaderMaskTexture = Shader.PropertyToID("_Mask");

        /// <summary>
        /// Frame indices of the background mask sprites for which AddSpriteMask assigns no mask
        /// texture.
        /// </summary>
        private readonly int[] skipMaskFrames = {6, 7, 10, 11, 18, 19, 22, 25, 29, 30, 33, 38, 40, 41, 44};
        private DVAnimator Animator { get; set; }
        private DVAnimator SecondAnimator { get; set; }
        
        /// <summary>
        /// The main renderer lives on child "Animator-0", the second on "Animator-1" and the
        /// warning attachment on "Animator-2"; once created they are only disabled and re-enabled,
        /// never destroyed here.
        /// </summary>
        public SpriteRenderer SpriteRenderer { get; private set; }
        private SpriteRenderer SecondSpriteRenderer { get; set; }
        private SpriteRenderer UIAttachmentSpriteRenderer { get; set; }
        private DVAnimator UIAttachmentAnimator { get; set; }
        /// <summary>
        /// Written at the end of each init; because sprites are loaded before this write, a changed
        /// tile id forces LoadSprites to reload.
        /// </summary>
        private int PreviousTileId { get; set; }
        
        /// <summary>
        /// When true, RefreshSprites queues animator setup with Task.Queue; the sprites, renderer
        /// wrappers and random value are gathered on the calling thread first.
        /// </summary>
        public bool UseThreading { get; set; }

        public DVTileObjectAnimator(DVTileObject tileObject)
        {
            TileObject = tileObject;
        }

        /// <summary>
        /// Outside the editor an invisible tile is hidden completely; otherwise it is drawn with
        /// the alpha from GetAlpha, and the broken-warning attachment is refreshed.
        /// </summary>
        public void Init()
        {
            useShader = false;
            if (Tile.Properties.Invisible && !TileObject.MatchIsEditor)
            {
                RemoveAnimator();
            }
            else
            {
                TileObject.enabled = true;

                var alpha = GetAlpha();
                InitAnimator(alpha);
            }

            SetPreviousTileId();
        }

        /// <summary>
        /// Hides the tile but keeps its renderer components, so a later init reuses them through
        /// the null checks in RefreshSpriteRenderers.
        /// </summary>
        private void RemoveAnimator()
        {
            Animator = null;
            previousSprites = null;
            TileObject.enabled = false;
            ResetAnimators();
        }

        /// <summary>
        /// Draws with fixed alpha 178 and sorting order 5000, so the parameter-based ordering is
        /// skipped and the broken warning is not refreshed.
        /// </summary>
        public void InitAsRenderer(bool display)
        {
            useShader = false;
            
            if (display)
            {
                TileObject.enabled = true;
                InitAnimatorAsRenderer(178, 5000);
            }
            else
            {
                RemoveAnimator();
            }
            
            SetPreviousTileId();
        }

        /// <summary>
        /// Uses the lighting shader unless the tile parameters mark it background-only, and draws
        /// at full alpha with sorting order -10.
        /// </summary>
        public void InitAsBackground()
        {
            useShader = !TileParameters.BackgroundOnly;

            TileObject.enabled = true;
            InitAnimatorAsRenderer(255, -10);
            // RefreshColor has already swapped in this renderer's own instance, so sharedMaterial
            // now returns that instance and the flag does not reach the cached shader material.
            if (useShader) SpriteRenderer.sharedMaterial.SetInt(shaderLightBackground, 1);

            AddSpriteMask();

            SetPreviousTileId();
        }

        private void SetPreviousTileId()
        {
            PreviousTileId = Tile.Id;
        }

        /// <summary>
        /// Chooses a mask frame by running the smart-animation selection for this tile's position
        /// with ForceMerge and the background mask animator data. It then copies that frame into a
        /// new texture and sets it as _Mask on this renderer's own material. A negative frame or
        /// one listed in skipMaskFrames leaves the material unmasked.
        /// </summary>
        private void AddSpriteMask()
        {
            var sprites = DVResources<Sprite>.LoadAll("Art/bg_tile_mask");
            var maskAnimatorDatum = GameData.Instance.BackgroundMaskAnimator;
            var animationDatum = DVTileObjectSmart.GetSmartAnimation(World, Tile.Row, Tile.Column, World.GetLayer(Tile.Layer), new DVTileParameters() { ForceMerge = true }, maskAnimatorDatum).Item1;
            var animator = DVTileObjectSmart.CreateAndPlayAnimator(World, maskAnimatorDatum, null, sprites, animationDatum, animationFrameIndex: -1);
            animator.UpdateDirtyRandomFrame();
            var frame = animator.Frame;
            if (frame >= 0 && !skipMaskFrames.Contains(frame))
            {
                var sprite = sprites[frame];
                // Point filtering and no mipmaps keep the mask edges hard at 32x32.
                var texture2D = new Texture2D(32, 32, TextureFormat.ARGB32, false)
                {
                    filterMode = FilterMode.Point
                };
                // The sprite may sit inside a larger atlas, so the 32x32 block is read starting at
                // the sprite's textureRect origin, not at the texture origin.
                texture2D.SetPixels(sprite.texture.GetPixels((int) sprite.textureRect.x, (int) sprite.textureRect.y, 32, 32));
                // No mipmap update, and the CPU copy of the pixels is released after upload.
                texture2D.Apply(false, true);
                (ownMaterial = SpriteRenderer.material).SetTexture(shaderMaskTexture, maskTexture = texture2D);
            }
        }

        public static Sprite[] LoadSprites(string fullArtPath)
        {
            return DVResources<Sprite>.LoadAll(fullArtPath);
        }

        /// <summary>
        /// Reloads only when nothing is cached or the tile id differs from the one recorded at the
        /// last init.
        /// </summary>
        private Sprite[] LoadSprites()
        {
            if (previousSprites == null || PreviousTileId != Tile.Id)
            {
                previousSprites = LoadSprites(TileParameters.GetFullArtPath(ItemDatum.Art));
            }

            return previousSprites;
        }

        /// <summary>
        /// Finds the child by name before creating one, so repeated inits never create duplicate
        /// animator children; parenting with worldPositionStays false keeps the child at the tile's
        /// local origin.
        /// </summary>
        private GameObject GetAnimator(int animatorId)
        {
            var name = $"Animator-{animatorId}";
            
            var animator = TileObject.transform.Find(name);

            if (animator == null)
            {
                animator = new GameObject(name).transform;
            }

            animator.SetParent(TileObject.transform, false);

            return animator.gameObject;
        }

        /// <summary>
        /// Adds a new component every time, so each caller first checks that its stored renderer
        /// reference is null.
        /// </summary>
        private SpriteRenderer AddSpriteRenderer(int animatorId)
        {
            var animator = GetAnimator(animatorId);
            var spriteRenderer = animator.AddComponent<SpriteRenderer>();

            spriteRenderer.sortingLayerName = "WorldMode";
            
            return spriteRenderer;
        } 

        /// <summary>
        /// Two tiles with id 12 and useShader false get the same Material object; with useShader
        /// true they share a different one built from TileShaderMaterial.
        /// </summary>
        private Material GetMaterial(int tileId)
        {
            Material material;

            if (useShader)
            {
                if (!MaterialsWithShader.TryGetValue(tileId, out material))
                {
                    MaterialsWithShader.Add(tileId, material = new Material(DVResources<Material>.Load("Materials/TileShaderMaterial")));
                }
            }
            else
            {
                if (!Materials.TryGetValue(tileId, out material))
                {
                    Materials.Add(tileId, material = new Material(LoadMaterial()));
                }
            }

            return material;
        }

        private Material LoadMaterial()
        {
            return DVResources<Material>.Load("Materials/TileMaterial");
        }

        /// <summary>
        /// Returns the renderers to a hidden, untinted, shared-material state. The main Animator is
        /// kept so the refresh paths can call Init on it instead of constructing a new one, while
        /// the second and attachment animators are dropped.
        /// </summary>
        private void ResetAnimators()
        {
            firstUpdate = true;
            
            if (SpriteRenderer != null)
            {
                SpriteRenderer.enabled = false;
                SpriteRenderer.maskInteraction = SpriteMaskInteraction.None;
                SpriteRenderer.color = Color.white;
                Object.Destroy(ownMaterial);
                Object.Destroy(maskTexture);
                // GetMaterial reads the current useShader, which callers set before reaching here,
                // so the matching cache is chosen.
                SpriteRenderer.sharedMaterial = GetMaterial(Tile.Id);
            }
            
            SecondAnimator = null;
            
            if (SecondSpriteRenderer != null)
            {
                SecondSpriteRenderer.enabled = false;
            }
            
            UIAttachmentAnimator = null;
            
            if (UIAttachmentSpriteRenderer != null)
            {
                UIAttachmentSpriteRenderer.enabled = false;
            }
            
        }

        private void InitAnimator(byte alpha)
        {
            InitAnimatorAsRenderer(alpha);
            RefreshBroken();
            TileObject.enabled = true;
        }

        /// <summary>
        /// Order matters: renderers must exist before sorting, color, flip and sprites touch them,
        /// and sprites come last so the animator plays on a fully configured renderer. A null
        /// sortingOrder means the order is derived from the tile parameters.
        /// </summary>
        private void InitAnimatorAsRenderer(byte alpha, int? sortingOrder = null)
        {
            ResetAnimators();
            RefreshSpriteRenderers();
            RefreshTileSortingOrder(sortingOrder);
            
            RefreshColor(alpha);
            RefreshRotation();
            RefreshFlip();
            RefreshPosition();
            RefreshSprites();
        }

        private void RefreshSprites()
        {
            var dvRenderer = new DVRenderer(SpriteRenderer);
            var secondDVRenderer = TileParameters.HasSecondSpriteRenderer ? new DVRenderer(SecondSpriteRenderer) : null;
            var sprites = LoadSprites();
            // Drawn here, outside the possibly queued work, so the background task never calls
            // Unity's Random.
            var rand = Random.value;
            if (UseThreading)
                Task.Queue(() => RefreshSprites(sprites, dvRenderer, secondDVRenderer, rand));
            else 
                RefreshSprites(sprites, dvRenderer, secondDVRenderer, rand);
        }

        /// <summary>
        /// One sprite always gives a static frame 0, whatever the animation data. Several sprites
        /// with animation data give a smart or plain animator. Zero sprites, or several without
        /// data, give the error sprite plus a warning that names the reason.
        /// </summary>
        private void RefreshSprites([NotNull] Sprite[] sprites, DVRenderer dvRenderer, DVRenderer secondDVRenderer, float rand)
        {
            if (sprites.Length == 1)
            {
                RefreshOneFrameAnimator(sprites, dvRenderer);
                return;
            }

            if (sprites.Length > 1 && TileParameters.Animator?.Animations != null)
            {
                if (TileParameters.Smart)
                {
                    RefreshSmartAnimator(sprites, dvRenderer, secondDVRenderer);
                }
                else
                {
                    RefreshAnimator(sprites, dvRenderer, rand);
                }
            }
            else
            {
                CreateErrorAnimator(dvRenderer);

                if (sprites.Length == 0)
                {
                    DVConsole.LogWarning($"[{nameof(DVTileObject)}] Tile: {Tile.Id} doesn't have any sprites");
                    return;
                }
                
                DVConsole.LogWarning($"[{nameof(DVTileObject)}] Tile: {Tile.Id} doesn't have animation data");
            }
        }

        /// <summary>
        /// Offsets are in pixels at 32 per tile unit; column 4 with AnimatorOffsetX 16 places the
        /// tile at x = 4.5, and the row sets y.
        /// </summary>
        private void RefreshPosition()
        {
            var properties = Tile.Properties;

            TileObject.transform.localPosition = new Vector3(
                Tile.Column + properties.AnimatorOffsetX / 32f,
                Tile.Row + properties.AnimatorOffsetY / 32f
            );
        }

        private void RefreshRotation()
        {
            // Sets the world rotation about the Z axis from the property in degrees.
            TileObject.transform.rotation = Quaternion.Euler(0, 0, Tile.Properties.Rotation);
        }

        private void RefreshFlip()
        {
            var flipX = Tile.Properties.FlipX;
            
            SpriteRenderer.flipX = flipX;
            
            if (SecondSpriteRenderer != null)
            {
                SecondSpriteRenderer.flipX = flipX;
            }
        }

        /// <summary>
        /// With the shader, color goes into the material's _Color on a per-renderer instance;
        /// otherwise the renderer tint is used and the cached material stays untouched.
        /// </summary>
        private void RefreshColor(byte alpha)
        {
            if (useShader)
            {
                (ownMaterial = SpriteRenderer.material).SetColor(shaderColor, GetColorSpriteRenderer(alpha));
            }
            else
            {
                SpriteRenderer.color = GetColorSpriteRenderer(alpha);
            }

            if (SecondSpriteRenderer != null)
            {
                SecondSpriteRenderer.color = GetColorSecondSpriteRenderer(alpha);
            }
        }

        private Color32 GetColorSpriteRenderer(byte alpha)
        {
            return DVTile.GetColor(TileParameters, Tile.Properties, alpha);
        }

        private Color32 GetColorSecondSpriteRenderer(byte alpha)
        {
            // A swimmable tile's second renderer uses half the alpha with integer division, so 255
            // becomes 127.
            return DVTile.GetColor(TileParameters, Tile.Properties, TileParameters.Swimmable ? (byte) (alpha / 2) : alpha);
        }

        /// <summary>
        /// Invisible tiles reach here only in the editor, where they and picked tiles are drawn at
        /// alpha 50.
        /// </summary>
        private byte GetAlpha() {
            if (Tile.Properties.Invisible || Tile.PropertiesSession.Picked) {
                return 50;
            } else {
                return 255;
            }
        }

        /// <summary>
        /// When the parameters have no second renderer, an existing one stays disabled from
        /// ResetAnimators.
        /// </summary>
        private void RefreshSpriteRenderers()
        {
            if (SpriteRenderer == null)
            {
                SpriteRenderer = AddSpriteRenderer(0);
                SpriteRenderer.sharedMaterial = GetMaterial(Tile.Id);
            }
            else
            {
                SpriteRenderer.enabled = true;
            }

            if (TileParameters.HasSecondSpriteRenderer)
            {
                if (SecondSpriteRenderer == null)
                {
                    SecondSpriteRenderer = AddSpriteRenderer(1);
                    SecondSpriteRenderer.material = LoadMaterial();
                }
                else
                {
                    SecondSpriteRenderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// An explicit order wins and leaves the second renderer untouched. Otherwise a non-zero
        /// parameter order is used, then: swimmable with a second renderer puts the main at -1 and
        /// the second at 2500, spawner 10, horizontal climbable 2, anything else 1.
        /// </summary>
        private void RefreshTileSortingOrder(int? sortingOrder)
        {
            if (sortingOrder != null)
            {
                SpriteRenderer.sortingOrder = sortingOrder.Value;
                return;
            }
            
            var parameters = TileParameters;
            
            if (parameters.SortingOrder != 0)
            {
                SpriteRenderer.sortingOrder = parameters.SortingOrder;
            }
            else if (parameters.HasSecondSpriteRenderer && parameters.Swimmable)
            {
                SpriteRenderer.sortingOrder = -1;
                SecondSpriteRenderer.sortingOrder = 2500;
            }
            else if (parameters.Spawner)
            {
                SpriteRenderer.sortingOrder = 10;
            }
            else if (parameters.ClimbableH)
            {
                SpriteRenderer.sortingOrder = 2;
            }
            else
            {
                SpriteRenderer.sortingOrder = 1;
            }
        }

        /// <summary>
        /// A broken tile gets a warning sprite on the attachment renderer at order 50, animated
        /// over all warning frames; otherwise the attachment stays hidden from ResetAnimators.
        /// </summary>
        private void RefreshBroken()
        {
            
            if (Tile.PropertiesSession.Broken)
            {
                if (UIAttachmentSpriteRenderer == null)
                {
                    UIAttachmentSpriteRenderer = AddSpriteRenderer(2);
                }
                else
                {
                    UIAttachmentSpriteRenderer.enabled = true;
                }
                
                var sprites = DVResources<Sprite>.LoadAll("Art/UI/warning");
                
                UIAttachmentSpriteRenderer.sprite = sprites[0];
                UIAttachmentSpriteRenderer.sortingOrder =  50;
                
                UIAttachmentAnimator =  new DVAnimator(UIAttachmentSpriteRenderer, sprites, DVAnimator.GenerateDatumWithFrames(sprites.Length, 500));
                UIAttachmentAnimator.Play(UIAttachmentAnimator.Datum.Animations[0]);
            }


        }

        /// <summary>
        /// Passes no animation data, so the animator only shows the frame set explicitly.
        /// </summary>
        private void RefreshOneFrameAnimator(Sprite[] sprites, DVRenderer dvRenderer)
        {
            if (Animator == null)
            {
                Animator = new DVAnimator(dvRenderer, sprites, null);
            }
            else
            {
                Animator.Init(sprites, null);
            }

            Animator.SetFrame(0);
        }

        /// <summary>
        /// Picks an animation, plays it, and stores the choice on the tile; an empty animation list
        /// or a chosen animation without frames falls back to the error sprite.
        /// </summary>
        private void RefreshAnimator(Sprite[] sprites, DVRenderer dvRenderer, float rand)
        {
            var animations = TileParameters.Animator.Animations;
            
            if (animations.Length == 0)
            {
                CreateErrorAnimator(dvRenderer);
                DVConsole.LogWarning($"[{nameof(DVTileObject)}] Tile: {Tile.Id} doesn't have any animations");
                return;
            }

            var animationId = GetAnimatorAnimation(animations, rand, out var animationIndex, out var animationDatum,
                out var animationFrameIndex);

            if (animationDatum == null || animationDatum.Frames.Length == 0)
            {
                CreateErrorAnimator(dvRenderer);
                DVConsole.LogWarning($"[{nameof(DVTileObject)}] Tile: {Tile.Id} animation: {animationDatum?.Id} doesn't have any frames");
                return;
            }

            CreateAndPlayAnimator(sprites, dvRenderer, animationDatum, animationFrameIndex);
            RefreshAnimatorAnimation(animationId, animationIndex);
        }

        /// <summary>
        /// Reuses the existing animator when there is one, and starts playback at world time from
        /// the given frame, where -1 means no stored frame.
        /// </summary>
        private void CreateAndPlayAnimator(Sprite[] sprites, DVRenderer dvRenderer, DVAnimationDatum animationDatum,
            int animationFrameIndex)
        {
            if (Animator == null)
            {
                Animator = new DVAnimator(dvRenderer, sprites, TileParameters.Animator);
            }
            else
            {
                Animator.Init(sprites, TileParameters.Animator);
            }

            Animator.Play(animationDatum, World.Time, animationFrameIndex);
        }

        /// <summary>
        /// Tile state picks the animation id in priority order: triggered, then unlocked, then
        /// default. In the default state, an index stored on the main part is reused with its
        /// frame. Otherwise the id is searched for, and if none matches a random index is used:
        /// rand 0.73 with 4 animations gives 2, and the modulo maps rand 1.0 to 0.
        /// </summary>
        private string GetAnimatorAnimation(DVAnimationDatum[] animations, float rand, out int animationIndex,
            out DVAnimationDatum animationDatum, out int animationFrameIndex)
        {
            animationFrameIndex = -1;
            
            var tile = Tile;

            string animationId;
            var isDefault = false;

            if (tile.Triggered)
            {
                animationId = "triggered";
            }
            else if (tile.PropertiesSession.Unlocked)
            {
                animationId = "unlocked";
            }
            else
            {
                animationId = "default";
                isDefault = true;
            }

            // Reads from the main part, so every part of a multi-part tile restores the same
            // choice.
            var properties = tile.MainPart.Properties;

            if (isDefault && properties.AnimationIndex != -1)
            {
                animationIndex = properties.AnimationIndex;
                animationDatum = animations[animationIndex];
                animationFrameIndex = properties.AnimationFrameIndex;
            }
            else
            {
                (animationDatum, animationIndex) = GetByAnimationId(animations, animationId);
            }

            if (animationDatum == null)
            {
                animationIndex = (int) (rand * animations.Length) % animations.Length;
                animationDatum = animations[animationIndex];
            }

            return animationId;
        }

        /// <summary>
        /// Plain tiles in the default state keep their chosen variant index so later refreshes
        /// repeat it. The frame index is reset to -1 so UpdateAnimator records the current frame on
        /// the first tick. Wire-related, triggered or unlocked tiles clear both values instead.
        /// </summary>
        private void RefreshAnimatorAnimation(string animationId, int animationIndex)
        {
            var parameters = TileParameters;
            var properties = Tile.Properties;
            
            if (!parameters.Wirable && !parameters.Wire && animationId != "triggered" && animationId != "unlocked")
            {
                properties.AnimationIndex = animationIndex;
                properties.AnimationFrameIndex = -1;
            }
            else
            {
                properties.AnimationIndex = -1;
                properties.AnimationFrameIndex = -1;
            }
        }

        /// <summary>
        /// The second renderer gets its own smart animator built from the same sprites and animator
        /// data.
        /// </summary>
        private void RefreshSmartAnimator(Sprite[] sprites, DVRenderer dvRenderer, DVRenderer secondDVRenderer)
        {
            DVTileObjectSmart.InitSmartAnimations();
            
            Animator = DVTileObjectSmart.InitSpriteSmart(World, Tile, dvRenderer, sprites, TileParameters.Animator);

            if (secondDVRenderer != null)
            {
                SecondAnimator = DVTileObjectSmart.InitSpriteSmart(World, Tile, secondDVRenderer, sprites,
                    TileParameters.Animator);
            }
        }

        /// <summary>
        /// Unsubscribing first means repeated calls never attach the handler twice.
        /// </summary>
        private void RefreshAnimatorEvents()
        {
            Animator.AnimationChanged -= AnimatorOnAnimationChanged;
            if (Animator.HasFallbackAnimations)
            {
                Animator.AnimationChanged += AnimatorOnAnimationChanged;
            }
        }

        /// <summary>
        /// When playback falls back from "triggered" to "default", the tile's triggered state is
        /// cleared to match.
        /// </summary>
        private void AnimatorOnAnimationChanged(DVAnimationDatum animation, DVAnimationDatum previousAnimation)
        {
            if (previousAnimation != null && previousAnimation.Id == "triggered" && animation.Id == "default")
            {
                Tile.SetTriggered(false, true);
            }
        }
        
        /// <summary>
        /// Always replaces the main animator with a single error sprite and no animation data.
        /// </summary>
        private void CreateErrorAnimator(DVRenderer dvRenderer)
        {
            Animator = new DVAnimator(dvRenderer, new[] {DVResources<Sprite>.Load("Art/error")}, null);
            Animator.SetFrame(0);
        }

        /// <summary>
        /// Returns the first matching animation and its index, or (null, 0) when none matches;
        /// GetAnimatorAnimation relies on that null to choose randomly.
        /// </summary>
        public static (DVAnimationDatum, int) GetByAnimationId(DVAnimationDatum[] animations, string animationId)
        {
            for (var i = 0; i < animations.Length; i++)
            {
                var anim = animations[i];

                if (anim.Id == animationId)
                {
                    return (anim, i);
                }
            }

            return default;
        }

        /// <summary>
        /// Nothing advances while there is no main animator; the main animator is synced only when
        /// UpdateAnimator returns true.
        /// </summary>
        public void Update(float time)
        {
            if (Animator != null)
            {
                if (UpdateAnimator(Animator, time)) 
                    Animator.Sync(time);

                if (SecondAnimator != null)
                {
                    SecondAnimator.UpdateDirty();
                    SecondAnimator.Sync(time);
                }

                UIAttachmentAnimator?.Sync(time);
            }
        }

        /// <summary>
        /// On the first tick after a reset, a single-part tile or a main part records its current
        /// frame and asks the world to refresh the main part. An animator that has already ended
        /// without fallback animations disables the tile object and returns false, so it is not
        /// synced. Otherwise animation-change events are hooked.
        /// </summary>
        private bool UpdateAnimator(DVAnimator animator, float time)
        {
            animator.UpdateDirty();

            if (firstUpdate)
            {
                firstUpdate = false;
                
                var properties = Tile.Properties;

                if (!TileParameters.HasManyParts || properties.MainPart)
                {
                    properties.AnimationFrameIndex = animator.FrameIndex;
                    World.Dirty.RefreshMainPart(Tile, time);
                }

                if (!animator.Ended || animator.HasFallbackAnimations)
                {
                    RefreshAnimatorEvents();
                }
                else
                {
                    TileObject.enabled = false;
                    return false;
                }
            }

            return true;
        }
    }
}
