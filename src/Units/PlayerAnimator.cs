/*
 * Builds a layered player sprite from apparel items, one DVAnimator per body part, and keeps all
 * parts on a shared clock. Init rebuilds Parts in a fixed order, and that order gives each part
 * its index and so its sorting slot. Head-accessory items can add a PlayerAnimatorMask that clips
 * the head to a mask sprite. Update advances the clock each frame and syncs every part and the
 * weapon. SyncFrom copies frames, flips and rotation from another PlayerAnimator with the same
 * part layout. PlayerAnimatorMask reparents a masked renderer under itself and swaps the mask
 * sprite on every frame change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;
using VALVOLIX.Data;
using UnityEngine;
using UnityEngine.UI;
using Weapons;

namespace Units;

public class PlayerAnimator : MonoBehaviour
{
    private const string ART_PATH = "Art/Players/";
    /// <summary>
    /// Each player reserves 16 sorting-order slots, so parts of different players don't interleave.
    /// </summary>
    private const int PartsMaxCount = 16;

    // Skin
    public DVAnimator SkinHeadAnimator { get; private set; }
    private DVAnimator HeadAnimator { get; set; }
    public DVAnimator SkinTorsoAnimator { get; private set; }
    private DVAnimator TorsoAnimator { get; set; }

    // TorsoB
    private DVAnimator SkinTorsoBAnimator { get; set; }
    private DVAnimator TorsoBAnimator { get; set; }

    // Legs
    public DVAnimator SkinLegsAnimator { get; private set; }
    private DVAnimator LegsAnimator { get; set; }
    private DVAnimator FeetAnimator { get; set; }

    // HeadAccessory
    private DVAnimator HeadAccessoryAnimator { get; set; }
    private DVAnimator FaceAccessoryAnimator { get; set; }

    // Flipped
    private DVAnimator HeadFAnimator { get; set; }
    private DVAnimator FaceAccessoryFAnimator { get; set; }

    // LegsB
    private DVAnimator SkinLegsBAnimator { get; set; }
    private DVAnimator LegsBAnimator { get; set; }
    private DVAnimator FeetBAnimator { get; set; }

    /// <summary>
    /// The skin legs fall back to the B variant's animation when the main skin legs have none.
    /// </summary>
    public DVAnimationDatum GetSkinLegsOrLegsBAnimation => SkinLegsAnimator.Animation ?? SkinLegsBAnimator.Animation;

    public event PlayerAnimatorInitialized Initialized;

    public readonly List<DVAnimator> Parts = new();
    /// <summary>
    /// Keyed by the renderer of the masked part, so a part can be checked for a mask and its mask
    /// transform looked up.
    /// </summary>
    private readonly Dictionary<DVRenderer, PlayerAnimatorMask> playerAnimatorMasks = new();

    private WeaponAnimator weaponAnimator;

    /// <summary>
    /// A null result is not cached, so the search of the parent's children, inactive ones included,
    /// repeats until a WeaponAnimator is found.
    /// </summary>
    public WeaponAnimator WeaponAnimator => weaponAnimator ??= transform.parent.GetComponentInChildren<WeaponAnimator>(true);
    public bool CanHaveWeaponAnimator { get; set; }

    public string SortingLayerName => "WorldMode";
    public int SortingPlayerOrder { get; set; }

    public int GetSortingOrder(int partIndex)
    {
        // For SortingPlayerOrder 2 and part index 3, the result is 2*16 + 3 + 1 + 10 = 46.
        return SortingPlayerOrder * PartsMaxCount + partIndex + 1 + 10;
    }

    /// <summary>
    /// AddPart calls this with the part's index, so it must be set before Init.
    /// </summary>
    public Func<int, GameObject, Data.ApparelSlot, Data.ApparelItemDatum, DVRenderer> GetDVRenderer { get; set; }

    private Data.UserApparelDatum apparelDatum;
    private PlayerUnit playerUnit;
    private float animationTime;
    private float AnimationTimeMultiplier { get; set; } = 1f;

    public void Init(Data.UserApparelDatum apparelDatum, PlayerUnit playerUnit = null)
    {
        this.apparelDatum = apparelDatum;
        this.playerUnit = playerUnit;

        // Destroy Parts
        foreach (Transform child in transform) Destroy(child.gameObject);
        Parts.Clear();

        // Destroy Masks
        foreach (var mask in playerAnimatorMasks.Values) Destroy(mask.gameObject);
        playerAnimatorMasks.Clear();

        // Order is Important
        var animators = Data.PlayerDatum.Instance.Animators;

        // Init Skin
        SkinLegsBAnimator = AddPart(Data.ApparelSlot.legs, apparelDatum.Skin,
            Data.ApparelSlot.skin.ToString(),
            animators.LegsB,
            "legs_b");
        // Any AddPart call may return null when no apparel item resolves, so these animator
        // properties can be null.
        LegsBAnimator = AddPart(Data.ApparelSlot.legs, apparelDatum.Legs,
            animators.LegsB, "legs_b");
        FeetBAnimator = AddPart(Data.ApparelSlot.feet, apparelDatum.Feet,
            animators.LegsB, "feet_b");

        SkinTorsoBAnimator = AddPart(Data.ApparelSlot.torso, apparelDatum.Skin,
            Data.ApparelSlot.skin.ToString(),
            animators.TorsoB,
            "torso_b");
        TorsoBAnimator = AddPart(Data.ApparelSlot.torso, apparelDatum.Torso,
            animators.TorsoB, "torso_b");


        SkinHeadAnimator = AddPart(Data.ApparelSlot.head, apparelDatum.Skin,
            Data.ApparelSlot.skin.ToString(),
            animators.Head);
        HeadAnimator = AddPart(Data.ApparelSlot.head, apparelDatum.Head, animators.Head);
        FaceAccessoryAnimator =
            AddPart(Data.ApparelSlot.face_accessory, apparelDatum.FaceAccessory, animators.Head);
        HeadAccessoryAnimator =
            AddPart(Data.ApparelSlot.head_accessory, apparelDatum.HeadAccessory, animators.Head);
        SkinLegsAnimator = AddPart(Data.ApparelSlot.legs, apparelDatum.Skin,
            Data.ApparelSlot.skin.ToString(),
            animators.Legs);
        LegsAnimator = AddPart(Data.ApparelSlot.legs, apparelDatum.Legs, animators.Legs);
        FeetAnimator = AddPart(Data.ApparelSlot.feet, apparelDatum.Feet, animators.Legs);

        SkinTorsoAnimator = AddPart(Data.ApparelSlot.torso, apparelDatum.Skin,
            Data.ApparelSlot.skin.ToString(),
            animators.Torso);
        TorsoAnimator = AddPart(Data.ApparelSlot.torso, apparelDatum.Torso, animators.Torso);

        // Init flipped
        HeadFAnimator = AddPart(Data.ApparelSlot.head_f, apparelDatum.Head, animators.Head, "head_f", "_f");
        FaceAccessoryFAnimator = AddPart(Data.ApparelSlot.face_accessory_f, apparelDatum.FaceAccessory, animators.Head,
            "face_accessory_f", "_f");
        // The flipped head only gets a mask if the regular head got one from a head accessory, and
        // it reuses the same mask sprites.
        if (HeadFAnimator is not null && HeadAnimator is not null &&
            playerAnimatorMasks.TryGetValue(HeadAnimator.DVRenderer, out var playerAnimatorMask))
            CreateMask(HeadFAnimator, playerAnimatorMask.Sprites);

        // The stat holder draws against the skin torso renderer, which Init assumes was created.
        if (playerUnit != null) playerUnit.StatHolder.SpriteRenderer = SkinTorsoAnimator.SpriteRenderer;

        Initialized?.Invoke();
    }

    private DVAnimator AddPart(Data.ApparelSlot slot, string itemId, DVAnimatorDatum datum, string customId = null, string artSuffix = "")
    {
        return AddPart(slot, itemId, null, datum, customId, artSuffix);
    }

    private DVAnimator AddPart(Data.ApparelSlot slot, string itemId, string itemCategory, DVAnimatorDatum animatorDatum, string customId = null, string artSuffix = "")
    {
        var apparelItemDatum = Data.ApparelItemDatum.GetOrDefault(slot, itemId, itemCategory);
        // An unresolved item adds nothing to Parts, so later parts shift down one index.
        if (apparelItemDatum is null) return null;

        var artName = apparelItemDatum.Art ?? itemId;
        artName += artSuffix;
        var sprites = LoadPart(slot.ToString(), artName);

        // Exception
        switch (slot)
        {
            // Flipped slots are optional, so a missing flipped sprite sheet skips the part instead
            // of creating an empty one.
            case Data.ApparelSlot.head_f:
            case Data.ApparelSlot.face_accessory_f:
                if (sprites is null || sprites.Length == 0) return null;
                break;
        }

        var partGameObject = new GameObject(
            $"{slot}_{artName}{(customId is not null ? "_" + customId : "")}_{itemId}");
        partGameObject.transform.SetParent(transform, false);

        Data.ApparelItemDatumParameters apparelItemParameters = null;

        // Parameters is a JSON string. An empty string leaves apparelItemParameters null, and the
        // default animator datum is kept.
        if (!string.IsNullOrEmpty(apparelItemDatum.Parameters)) apparelItemParameters = DVJson.FromJson<Data.ApparelItemDatumParameters>(apparelItemDatum.Parameters);

        // Skin parts always keep the body-part animator datum passed in. Other items may override
        // it with their own Animator parameter.
        if (itemCategory != Data.ApparelSlot.skin.ToString()) 
            if (apparelItemParameters is not null) 
                animatorDatum = apparelItemParameters.Animator ?? animatorDatum;
        

        // Parts.Count before the Add below equals this part's index, so the renderer is built for
        // the slot it will occupy.
        var animator = new DVAnimator(GetDVRenderer(Parts.Count, partGameObject, slot, apparelItemDatum),
            sprites,
            animatorDatum)
        {
            Id = customId ?? slot.ToString(),
            ShowNoAnimationWarning = false
        };

        // A mask is built only if the accessory is not a skin item, the head part exists, and the
        // accessory sets HeadMask. It is also skipped when the equipped head's parameters set
        // IgnoreMask.
        if (slot == Data.ApparelSlot.head_accessory)
            if (apparelItemDatum.Category != Data.ApparelSlot.skin.ToString())
                if (HeadAnimator is not null)
                {
                    var headApparelItemDatum = Data.ApparelItemDatum.GetOrDefault(Data.ApparelSlot.head, apparelDatum.Head, null);
                    if (apparelItemParameters is not null)
                        if (!string.IsNullOrEmpty(apparelItemParameters.HeadMask))
                            if (headApparelItemDatum is null || string.IsNullOrEmpty(headApparelItemDatum.Parameters) ||
                                !DVJson.FromJson<Data.ApparelItemDatumParameters>(headApparelItemDatum.Parameters).IgnoreMask) 
                                CreateMask(HeadAnimator,
                                    DVResources<Sprite>.LoadAll(ART_PATH + "Masks/" +
                                                                apparelItemParameters
                                                                    .HeadMask));
                }

        Parts.Add(animator);

        return animator;
    }

    private void CreateMask(DVAnimator animator, Sprite[] sprites)
    {
        var maskGameObject = new GameObject("Mask");
        maskGameObject.transform.SetParent(transform, false);
        var playerAnimatorMask = maskGameObject.AddComponent<PlayerAnimatorMask>();
        // IndexOf gives the part's slot, so the mask's sorting range lines up with that part's
        // order.
        playerAnimatorMask.Init(this, animator, sprites, Parts.IndexOf(animator));
        playerAnimatorMasks.Add(animator.DVRenderer, playerAnimatorMask);
    }

    private Sprite[] LoadPart(string slot, string art)
    {
        return DVResources<Sprite>.LoadAll(ART_PATH + slot + "/" + art);
    }

    private void Update()
    {
        // Running animations stretch or squash time through the multiplier, while other animations
        // run at real time.
        animationTime += Time.deltaTime * AnimationTimeMultiplier;

        if (CanHaveWeaponAnimator && WeaponAnimator != null)
        {
            WeaponAnimator.DVAnimator.Sync(animationTime);
            // Slot 15 is the highest one in a player's 16-slot range, so the weapon draws above
            // every body part.
            WeaponAnimator.DVRenderer.SpriteRenderer.sortingOrder = GetSortingOrder(15);
        }

        ForEach(a =>
        {
            a.Sync(animationTime);
        });
    }

    public void UpdateAnimationTimeMultiplier(PlayerAnimation playerAnimation, float velocityMagnitude)
    {
        switch (playerAnimation)
        {
            case PlayerAnimation.run:
                // A velocity of 3 against a base speed of 6 sets the multiplier to 0.5, so the run
                // cycle plays at half speed and keeps feet matched to ground speed.
                AnimationTimeMultiplier = velocityMagnitude / playerUnit.Get(UnitStat.movement_speed).BaseValue;
                break;
            case PlayerAnimation.swim:
                AnimationTimeMultiplier = velocityMagnitude / playerUnit.Get(UnitStat.swim_speed).BaseValue;
                break;
            case PlayerAnimation.climb:
                AnimationTimeMultiplier = velocityMagnitude / playerUnit.Get(UnitStat.climb_speed).BaseValue;
                break;
            case PlayerAnimation.climb_h:
                AnimationTimeMultiplier = velocityMagnitude / playerUnit.Get(UnitStat.climb_h_speed).BaseValue;
                break;
            default:
                // Other animation names containing "run" also scale by movement speed. All
                // remaining animations reset the multiplier to 1.
                if (playerAnimation.ToString().Contains("run"))
                    AnimationTimeMultiplier = velocityMagnitude / playerUnit.Get(UnitStat.movement_speed).BaseValue;
                else
                    AnimationTimeMultiplier = 1f;

                break;
        }
    }

    public void Play(PlayerAnimation playerAnimation, Func<DVAnimator, bool> condition = null)
    {
        // The enum name is used as the clip name in each part's animator datum.
        var playerAnimationString = Enum.GetName(typeof(PlayerAnimation), playerAnimation);
        ForEach(a =>
        {
            // A part with no animator datum is skipped, even when the condition would match it.
            if (a.Datum is null) return;

            if (condition is null || condition.Invoke(a))
            {
                a.Play(playerAnimationString, animationTime);
                a.UpdateDirty();
            }
        });
    }

    #region Sync

    private void SyncFrom(DVAnimator animator, DVAnimator from)
    {
        if (animator is null) return;
        // A frame of -1 is passed when the source part is missing or its renderer is hidden, so
        // the copy follows the source's visibility.
        animator.SetFrame((from is not null && from.SpriteRenderer.enabled) ? from.Frame : -1);
        animator.UpdateDirty();
    }

    public void SyncFrom(PlayerAnimator playerAnimator)
    {
        SyncFrom(SkinHeadAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(SkinTorsoAnimator, playerAnimator.SkinTorsoAnimator);
        SyncFrom(TorsoAnimator, playerAnimator.TorsoAnimator);
        SyncFrom(SkinTorsoBAnimator, playerAnimator.SkinTorsoBAnimator);
        SyncFrom(TorsoBAnimator, playerAnimator.TorsoBAnimator);
        SyncFrom(SkinLegsAnimator, playerAnimator.SkinLegsAnimator);
        SyncFrom(LegsAnimator, playerAnimator.LegsAnimator);
        SyncFrom(SkinLegsBAnimator, playerAnimator.SkinLegsBAnimator);
        SyncFrom(LegsBAnimator, playerAnimator.LegsBAnimator);
        // Head items and accessories copy the source's skin head frames, and feet copy the legs,
        // so the source only needs skin and clothing base parts.
        SyncFrom(HeadAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(HeadAccessoryAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(FaceAccessoryAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(HeadFAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(FaceAccessoryFAnimator, playerAnimator.SkinHeadAnimator);
        SyncFrom(FeetAnimator, playerAnimator.LegsAnimator);
        SyncFrom(FeetBAnimator, playerAnimator.LegsBAnimator);

        // Transforms are copied index by index, so both animators must have built their Parts in
        // the same order. Extra parts on this side are left as they are.
        for (int i = 0, iEnd = Parts.Count; i < iEnd; i++)
        {
            var from = i < playerAnimator.Parts.Count ? playerAnimator.Parts[i].DVRenderer : null;
            if (from is null) continue;

            var to = Parts[i];
            var toTransform = to.DVRenderer.Transform;
            // On a masked part the renderer is reset and the flip and rotation go to its parent,
            // the mask, which mirrors how FlipAndRotate handles masks.
            if (playerAnimatorMasks.TryGetValue(to.DVRenderer, out var toMask))
            {
                FlipAndRotate(toTransform, false, false, 0f);
                toTransform = to.DVRenderer.Transform.parent;
            }

            playerAnimator.playerAnimatorMasks.TryGetValue(from, out var fromMask);
            var fromTransform = fromMask ? fromMask.transform : from.Transform;

            // A flip is detected only by an exact -1 scale, which is the only value FlipAndRotate
            // writes besides 1.
            var flipX = fromTransform.localScale.x == -1f;
            var flipY = fromTransform.localScale.y == -1f;
            var zRotation = fromTransform.localRotation.eulerAngles.z;
            FlipAndRotate(toTransform, flipX, flipY, zRotation);
        }
    }

    #endregion

    public void FlipAndRotate(bool? flipX = null, bool? flipY = null, float? zRotation = null)
    {
        ForEach(anim =>
        {
            if (playerAnimatorMasks.TryGetValue(anim.DVRenderer, out var mask))
            {
                FlipAndRotate(anim.SpriteRenderer.transform, false, false, 0f);
                FlipAndRotate(mask.transform, flipX, flipY, zRotation);
            }
            else
            {
                FlipAndRotate(anim.SpriteRenderer.transform, flipX, flipY, zRotation);
            }
        });
    }

    private void FlipAndRotate(Transform transform, bool? flipX = null, bool? flipY = null, float? zRotation = null)
    {
        // A null flipX keeps the current horizontal flip. A null flipY resets to unflipped and a
        // null zRotation resets to 0, so only the X flip carries over.
        transform.localScale = new Vector3(flipX ?? transform.localScale.x == -1f ? -1 : 1,
            flipY ?? false ? -1 : 1, 1f);
        transform.localRotation = Quaternion.Euler(0f, 0f, zRotation ?? 0f);
    }

    public void ForEach(Action<DVAnimator> action)
    {
        Parts.ForEach(action);
    }
}

/// <summary>
/// Clips one part's renderer to a mask sprite chosen by that part's current frame, using a
/// SpriteMask in the world and a UI Mask with an Image otherwise.
/// </summary>
public class PlayerAnimatorMask : MonoBehaviour
{
    private PlayerAnimator playerAnimator;
    private DVAnimator animator;
    private int partIndex;

    private SpriteMask spriteMask;
    private Image image;

    private bool initialized;

    public Sprite[] Sprites { get; private set; }

    public void Init(PlayerAnimator playerAnimator, DVAnimator animator, Sprite[] sprites, int partIndex)
    {
        this.playerAnimator = playerAnimator;
        this.animator = animator;
        this.Sprites = sprites;
        this.partIndex = partIndex;
        // Masks update only on frame changes. Until the first change, the renderer is not
        // reparented and no mask sprite is set.
        animator.FrameChanged += AnimatorOnFrameChanged;
    }

    private void AnimatorOnFrameChanged(int index)
    {
        // The first call moves the part's renderer under this mask. The mask takes the part's
        // sibling index, so hierarchy order stays as before.
        if (!initialized)
        {
            initialized = true;
            animator.DVRenderer.Transform.SetParent(transform, false);
            transform.SetSiblingIndex(partIndex);
        }

        Sprite sprite = null;

        // An out-of-range frame clears the mask sprite and unsubscribes, so this mask is not
        // updated again.
        if (index >= 0 && index < Sprites.Length)
        {
            sprite = Sprites[index];
        }
        else
        {
            animator.FrameChanged -= AnimatorOnFrameChanged;
            DVConsole.LogWarning($"[{nameof(PlayerAnimatorMask)}] Index: {index} for Array length: {Sprites.Length}");
        }

        var spriteRenderer = animator.DVRenderer.SpriteRenderer;

        // No SpriteRenderer means a UI part, which uses an Image inside a Mask. The mask graphic
        // is hidden and the object sized 64 by 64.
        if (spriteRenderer != null)
        {
            if (spriteMask == null)
            {
                spriteMask = GetComponent<SpriteMask>();
                if (spriteMask == null)
                    spriteMask = gameObject.AddComponent<SpriteMask>();
            }

            spriteMask.sprite = sprite;
            SortSpriteMask(spriteRenderer);
            spriteRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
        }
        else
        {
            if (image == null)
            {
                image = GetComponent<Image>();

                if (image == null)
                {
                    image = gameObject.AddComponent<Image>();
                    var mask = gameObject.AddComponent<Mask>();
                    mask.showMaskGraphic = false;
                    GetComponent<RectTransform>().sizeDelta = new Vector2(64, 64);
                }
            }

            image.sprite = sprite;
        }
    }

    private void SortSpriteMask(SpriteRenderer spriteRenderer)
    {
        spriteMask.isCustomRangeActive = true;
        var sortingLayerID = spriteRenderer.sortingLayerID;
        spriteMask.frontSortingLayerID = sortingLayerID;
        spriteMask.backSortingLayerID = sortingLayerID;

        var frontSortingOrder = playerAnimator.GetSortingOrder(partIndex);
        spriteMask.frontSortingOrder = frontSortingOrder;
        // A custom range from order-1 to order limits the mask to the sorting order of this part
        // alone. Part 4 of player 0 gives 14 to 15.
        spriteMask.backSortingOrder = frontSortingOrder - 1;
    }
}
