/*
 * Client-side player unit that turns stat changes and combat events into visuals, HUD updates and
 * messages to the server. Init has to run before the other members, because it stores the player
 * and world mode they use, subscribes to the invisible and god stats, and adds the hit-tint
 * component. The overrides call the base behaviour first and then react to it. Class changes
 * refresh the ability and profile UI, and stat effects add buff icons. Health changes tint the
 * sprites and report damage. A death hides the body, spawns a corpse, reports zero health and
 * names whoever or whatever caused it.
 */
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using VALVOLIX.Utils;
using GameModes;
using Torvovik;
using UnityEngine;
using Torvovik.Network;
using static Torvovik.Main;
using Torvovik.UI;
using Weapons;

namespace Units
{
    public class PlayerUnit : PlayerUnitNetwork
    {
        public ShootingWeapon ShootingWeapon
        {
            // While no weapon has been assigned, each read searches the children, including
            // inactive ones. The result of that search is not stored.
            get { return shootingWeapon ?? GetComponentInChildren<ShootingWeapon>(true); }
            set { shootingWeapon = value; }
        }

        private Player player;
        private WorldMode worldMode;

        private bool IsPlayerTag => CompareTag("Player");

        private ShootingWeapon shootingWeapon;
        private UnitHitTint unitHitTint;

        public void Init(Player player, WorldMode worldMode)
        {
            this.player = player;
            this.worldMode = worldMode;

            var playerAnimator = player.PlayerAnimator;
            // The invisible stat uses the tag to choose between fading and hiding. The god stat
            // always takes the fading path and also reorders the player parts. Both handlers keep
            // the animator that was current when Init ran.
            Invisible.CurrentChanged += s => OnInvisible(s, playerAnimator, IsPlayerTag);
            God.CurrentChanged += s =>
            {
                OnInvisible(s, playerAnimator, true);
                WorldMode.OrderPlayerParts(s, playerAnimator);
            };

            unitHitTint = gameObject.AddComponent<UnitHitTint>();
        }

        public override bool SetClass(PlayerClassDatum playerClassDatum, WorldDatum worldDatum)
        {
            var result = base.SetClass(playerClassDatum, worldDatum);

            if (IsPlayerTag)
            {
                if (result)
                {
                    // Only the first active ability is bound to the class widget. A failed class
                    // change hides that widget instead.
                    foreach (var ability in Abilities)
                    {
                        if (ability.AbilityDatum.Kind != AbilityKind.active) continue;
                        WorldMenuUI.Instance.statusUI.classUI.Init(worldMode.PlayerController, ability);
                        break;
                    }
                }
                else
                {
                    WorldMenuUI.Instance.statusUI.classUI.gameObject.SetActive(false);
                }

                WorldMenuUI.Instance.sidebarProfileUI.classText.text = ClassBoxUI.GetClassName(playerClassDatum);
            }

            return result;
        }

        public void SetClassAndSend(PlayerClassDatum playerClassDatum, WorldDatum worldDatum)
        {
            SetClass(playerClassDatum, worldDatum);
            // The class is applied locally before the server is told, and the message is sent even
            // when SetClass returned false.
            ClientToMasterServer.Network.Send(new SetClassMessage { classId = playerClassDatum.Id });
        }

        /// <summary>
        /// When isPlayerTag is true, a set stat fades the sprites to alpha 85 of 255, about one
        /// third, so the sprites stay visible at reduced opacity. Otherwise the sprites, weapon,
        /// modifier animators, particles and name label are switched off entirely.
        /// </summary>
        private void OnInvisible(DVStat stat, PlayerAnimator playerAnimator, bool isPlayerTag)
        {
            if (isPlayerTag)
            {
                playerAnimator.ForEach(anim => { anim.SpriteRenderer.color = ColorUtils.GetAlpha(anim.SpriteRenderer.color, stat.CurrentBool ? (byte)85 : (byte)255); });
                if (playerAnimator.WeaponAnimator != null)
                {
                    var weaponSpriteRenderer = playerAnimator.WeaponAnimator.GetComponent<SpriteRenderer>();
                    weaponSpriteRenderer.color = ColorUtils.GetAlpha(weaponSpriteRenderer.color, stat.CurrentBool ? (byte)85 : (byte)255);
                }
            }
            else
            {
                playerAnimator.ForEach(animator => { animator.SpriteRenderer.gameObject.SetActive(!stat.CurrentBool); });

                playerAnimator.WeaponAnimator?.DVRenderer.SpriteRenderer.gameObject.SetActive(!stat.CurrentBool);

                StatHolder.ModifierAnimators.ForEach(animator => { animator.SpriteRenderer.gameObject.SetActive(!stat.CurrentBool); });

                StatHolder.ModifierParticles.ForEach(go => { go.SetActive(!stat.CurrentBool); });

                player.PlayerUsernameUI.gameObject.SetActive(!stat.CurrentBool);
                player.PlayerUsernameHackyTextOutline.SetActive(!stat.CurrentBool);
            }
        }

        public override List<DVStatEffect> AddStatEffect(DVStatEffectDatum datum, int ownerId, System.Action<DVStatEffect> statEffectAction, float startTime)
        {
            var statEffects = base.AddStatEffect(datum, ownerId, statEffectAction, startTime);
            // Groups the newly created effects under one datum and start time, so the buff bar
            // receives them together.
            var dvStatEffects = new DVStatEffects(datum, startTime);

            foreach (var statEffect in statEffects)
            {
                dvStatEffects.AssignStatEffect(this, statEffect);
            }

            // Buff icons are added only when this unit belongs to the locally controlled player.
            if (worldMode.PlayerController.PlayerNetwork.Id == player.PlayerNetwork.Id)
            {
                worldMode.BuffsUI.AddBuffIconFromModifiers(dvStatEffects, datum);
            }
            
            return statEffects;
        }

        protected override void ApplyHealth(DVStatHolder statHolder, float value)
        {
            base.ApplyHealth(statHolder, value);

            if (value < 0)
            {
                // Stamina damage is described by its own last tick. Ticks whose element is
                // hp_removal produce no tint.
                var healthTick = statHolder == Stamina.StatHolder ? LastStaminaHealthTick : LastHealthTick;
                if (healthTick.Element != DVStatModifierElement.hp_removal)
                {
                    unitHitTint.BeginTint(player.PlayerAnimator.Parts.Select(p => p.SpriteRenderer).ToArray(), healthTick.Element);
                }
            }

            // Every non-stamina health change that leaves the unit alive, healing included, is
            // reported with health and shield rounded up, so 0.2 left reads as 1. A fatal change
            // is reported from Kill with zeros.
            if (statHolder != Stamina.StatHolder && Health.Current > 0)
            {
                Torvovik.Main.Client?.Network.Send(new PlayerDamagedMessage()
                {
                    damagedBy = LastHealthTick.OwnerId,
                    currentHealth = Mathf.CeilToInt(Health.Current),
                    currentShield = Mathf.CeilToInt(Shield.Health.Current),
                });
            }
        }

        public override bool Kill()
        {
            if (!base.Kill()) return false;

            // Neutral buffs survive death, and all other buffs are cleared.
            worldMode.BuffsUI.Remove(b => b.BuffKind != BuffKind.Neutral);
            player.PlayerAnimator.gameObject.SetActive(false);
            PlayerCorpse.Spawn(player.transform.position, player.PlayerAnimator.SkinLegsAnimator.DVRenderer.FlipX);

            Torvovik.Main.Client?.Network.Send(new PlayerDamagedMessage()
            {
                damagedBy = LastHealthTick.OwnerId,
                currentHealth = 0,
                currentShield = 0
            });

            // Order of messages: a known killer id first, then the respawn and restart sources,
            // then a source of the form Tile-<id>, and finally the tick's own text. For the source
            // "Tile-12", the text after the five-character prefix parses to 12, and the message
            // names that tile.
            if (LastHealthTick.OwnerId != -1 && worldMode.Players.TryGetValue(LastHealthTick.OwnerId, out var killer))
            {
                worldMode.NotificationsUI.Add(killer.UsernameOrId + " killed you", 5f);
            }
            else if (LastHealthTick.Source == "respawn")
            {
                worldMode.NotificationsUI.Add("You respawned", 5f);
            }
            else if (LastHealthTick.Source == "restart")
            {
                worldMode.NotificationsUI.Add("You restarted", 5f);
            }
            else if (LastHealthTick.Source.StartsWith("Tile-"))
            {
                if (int.TryParse(LastHealthTick.Source.Substring(5), out var tileId))
                {
                    worldMode.NotificationsUI.Add(TileData.Get(tileId).Name + " killed you", 5f);
                }
                else
                {
                    worldMode.NotificationsUI.Add($"{LastHealthTick} killed you", 5f);
                }
            }
            else
            {
                worldMode.NotificationsUI.Add($"{LastHealthTick} killed you", 5f);
            }

            return true;
        }

        public override void Spawn()
        {
            base.Spawn();
            // Stores, as RespawnSyncFrame, the sync frame half a second after the current snapshot
            // frame.
            PlayerNetworkController.RespawnSyncFrame = (PlayerNetworkController.Snapshot.SyncFrame + Tiles.DVTileWorld.TimeToSyncFrame(0.5f));
        }

        public override bool Revive()
        {
            var result = base.Revive();
            if (result)
            {
                // Shows the animator again, undoing the hiding done in Kill.
                player.PlayerAnimator.gameObject.SetActive(true);
            }
            return result;
        }
    }
}
