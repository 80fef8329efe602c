/*
 * UI tile that previews an apparel set on a small player figure holding a weapon, and mirrors the
 * live animation of the local player's character. Init applies any slot restrictions and
 * re-initialises the preview animators, which are created only once and reused. Update does
 * nothing while the loading screen is up. Otherwise it first looks up the world player's animators
 * and then copies their frames on later frames. A button click passes the stored apparel to
 * BtnClick.
 */
using VALVOLIX;
using VALVOLIX.Utils;
using Data;
using Units;
using Weapons;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class ApparelBoxUI : MonoBehaviour
    {
        public Button button;
        public TooltipUI tooltip;

        public Action<UserApparelDatum> BtnClick { get; set; }

        UserApparelDatum apparelDatum;

        PlayerAnimator worldPlayerAnimator;
        PlayerAnimator playerAnimator;
        WeaponAnimator worldWeaponAnimator;
        WeaponAnimator weaponAnimator;

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, filling in the
        /// button from the same object.
        /// </summary>
        void Reset()
        {
            button = GetComponent<Button>();
        }

        public void Init(UserApparelDatum apparelDatum, ApparelSlot? apparelSlot = null, bool interactable = true)
        {
            this.apparelDatum = apparelDatum;

            // Restrictions are applied to the same datum object stored in the field above, not to
            // a separate copy.
            if (apparelSlot != null)
                apparelDatum.ApplyRestrictions((ApparelSlot)apparelSlot);

            InitPlayerAnimator(apparelDatum);
            InitWeaponAnimator();

            button.interactable = interactable;
        }

        void InitPlayerAnimator(UserApparelDatum apparelDatum)
        {
            if (playerAnimator == null)
            {
                // Created with a RectTransform so it lays out under the UI; its renderer callback
                // builds image-based parts.
                playerAnimator = new GameObject(nameof(PlayerAnimator), typeof(RectTransform)).AddComponent<PlayerAnimator>();
                playerAnimator.GetDVRenderer = PlayerAnimatorGetDVRenderer;
                playerAnimator.transform.SetParent(transform, false);
            }

            playerAnimator.Init(apparelDatum);
        }

        DVRenderer PlayerAnimatorGetDVRenderer(int partIndex, GameObject part, ApparelSlot slot, ApparelItemDatum itemDatum)
        {
            // Each part becomes a 64×64 UI Image tinted with the Color from the item's parameters
            // JSON, or white when none is given. raycastTarget is turned off so clicks reach the
            // tile's button.
            DVRenderer dvRenderer = new DVRenderer(part.AddComponent<Image>());
            dvRenderer.Image.GetComponent<RectTransform>().sizeDelta = new Vector2(64, 64);
            dvRenderer.Image.color = ColorUtils.HexToColor(DVJson.FromJson<ApparelItemDatumParameters>(itemDatum.Parameters)?.Color ?? 0xffffff, 255);
            dvRenderer.Image.raycastTarget = false;
            return dvRenderer;
        }

        void InitWeaponAnimator()
        {
            if (weaponAnimator == null)
            {
                weaponAnimator = new GameObject(nameof(WeaponAnimator)).AddComponent<WeaponAnimator>();
                weaponAnimator.InitImageRenderer();
                weaponAnimator.transform.SetParent(transform, false);
            }

            // The preview starts with weapon 0 until a world weapon is found to copy.
            weaponAnimator.Init(Data.WeaponData.Get(0));
        }

        void Update()
        {
            if (MainUI.LoadingScreen)
                return;

            if (playerAnimator == null)
                return;

            UpdatePlayerAnimator();
            UpdateWeaponAnimator();
        }

        void UpdatePlayerAnimator()
        {
            if (worldPlayerAnimator == null)
            {
                // While the world player is absent the lookup returns null, so the lookup repeats
                // each frame and the preview keeps playing idle.
                worldPlayerAnimator = Main.MainClientToMasterServer.Match.WorldMode.PlayerController?.PlayerAnimator;
                playerAnimator.Play(PlayerAnimation.idle);
            }
            else
            {
                playerAnimator.SyncFrom(worldPlayerAnimator);
            }
        }

        void UpdateWeaponAnimator()
        {
            if (worldWeaponAnimator == null)
            {
                worldWeaponAnimator = Main.MainClientToMasterServer.Match.WorldMode.PlayerController?.Weapon?.WeaponAnimator;
            }
            else
            {
                // The preview is re-initialised each frame with the world weapon's sprites, so
                // weapon changes carry over before the frame and flip are copied.
                weaponAnimator.Init(worldWeaponAnimator.DVAnimator.Sprites);
                weaponAnimator.DVAnimator.SetFrame(worldWeaponAnimator.GetFrame);
                weaponAnimator.DVAnimator.UpdateDirty();

                weaponAnimator.DVRenderer.FlipX = worldWeaponAnimator.DVRenderer.FlipX;
            }
        }

        public void ButtonClick()
        {
            BtnClick?.Invoke(apparelDatum);
        }
    }
}
