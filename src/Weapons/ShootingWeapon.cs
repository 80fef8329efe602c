/*
 * Drives the local player's shooting weapon on top of the network base class: it keeps the ammo
 * and weapon UI up to date, times the reload sounds from sync frames, and turns each attack into a
 * projectile message for the world mode. Init(worldMode) must run before the datum Init, reloads
 * and attacks, because they all reach the UI or the world through worldMode.
 */
using UnityEngine;
using Stats = VALVOLIX.Stats;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using Torvovik.Network;
using VALVOLIX.Stats;
using GameModes;
using Tiles;
using Units;
using Torvovik.Audio;

namespace Weapons
{
    public class ShootingWeapon : ShootingWeaponNetwork
    {
        private GameModes.WorldMode worldMode;

        private AudioPlayer reloadStartAudioPlayer;
        private AudioPlayer shotgunInsertAudioPlayer;
        /// <summary>
        /// Counts the shotgun shell insert sounds played during the current reload; FinishReload
        /// resets it.
        /// </summary>
        private int shotgunInsertCount;

        /// <summary>
        /// Clips for the current reload. Each is set to null once played, so each plays at most
        /// once per reload, and a clip that failed to load is simply never played.
        /// </summary>
        private AudioClip reloadStartAudio;
        private AudioClip reloadMiddleAudio;
        private AudioClip reloadEndAudio;

        public void Init(GameModes.WorldMode worldMode)
        {
            this.worldMode = worldMode;

            CurrentProjectilesChanged += UpdateProjectilesUI;
        }

        public override void Sync(int syncFrame, bool canHoldWeapon, bool attack, bool reload, int aimAngle)
        {
            base.Sync(syncFrame, canHoldWeapon, attack, reload, aimAngle);

            // Reload sounds wait until more than 0.25 seconds' worth of sync frames have passed
            // since the reload began. The start clip plays first; the middle clip waits until the
            // start player reference reads null. Shotgun inserts play one at a time, up to
            // Projectiles per reload.
            if (Reloading && syncFrame - ReloadSyncFrame > DVTileWorld.TimeToSyncFrame(0.25f))
            {
                if (reloadStartAudio != null)
                {
                    reloadStartAudioPlayer = AudioManager.AddSFX2D(reloadStartAudio);
                    reloadStartAudio = null;
                }
                else if (reloadMiddleAudio != null && reloadStartAudioPlayer == null)
                {
                    AudioManager.AddSFX2D(reloadMiddleAudio);
                    reloadMiddleAudio = null;
                }
                else if (StatObject.Datum.Art == "shotgun" && shotgunInsertCount < Projectiles && shotgunInsertAudioPlayer == null && reloadStartAudioPlayer == null)
                {
                    shotgunInsertAudioPlayer = AudioManager.AddSFX2D("Weapons/" + StatObject.Datum.Art + "/Reload/1_insert");
                    shotgunInsertCount += 1;
                }
            }

            // The end clip is timed to finish as the reload completes. With ReloadSpeed 2 and a
            // 0.5 second clip, it starts once 1.5 seconds' worth of sync frames have passed.
            if (Reloading && reloadEndAudio != null && syncFrame - ReloadSyncFrame >= DVTileWorld.TimeToSyncFrame(ReloadSpeed - reloadEndAudio.length))
            {
                AudioManager.AddSFX2D(reloadEndAudio);
                reloadEndAudio = null;
            }
        }

        public override void Init(WeaponDatum datum, int syncFrame)
        {
            base.Init(datum, syncFrame);

            // The shooter UI is hidden when no weapon is held.
            worldMode.ShooterUI.gameObject.SetActive(datum != null);

            if (datum == null) return;

            // Scans the weapon sprite sheet for a sprite named after the datum's Art; if none
            // matches, the previous sprite stays and a warning is logged.
            foreach (Sprite sprite in DVResources<Sprite>.LoadAll("Art/UI/weapons"))
            {
                if (sprite.name == datum.Art)
                {
                    worldMode.ShooterUI.weaponImage.sprite = sprite;
                    return;
                }
            }

            DVConsole.LogWarning($"[{nameof(ShootingWeapon)}] UI Sprite for weapon {datum.Id} not found ({datum.Art})");
        }

        protected override void StartReloading(int syncFrame)
        {
            base.StartReloading(syncFrame);

            UpdateProjectilesUI(CurrentProjectiles);

            string path = "Weapons/" + StatObject.Datum.Art + "/Reload/1_";
            // Clips are looked up by a path built from the weapon's Art; clips that don't resolve
            // are skipped by the null checks in Sync.
            reloadStartAudio = AudioManager.GetAudioClip(path + "start", AudioKind.SFX);
            reloadMiddleAudio = AudioManager.GetAudioClip(path + "mid", AudioKind.SFX);
            reloadEndAudio = AudioManager.GetAudioClip(path + "end", AudioKind.SFX);
        }

        protected override void FinishReload()
        {
            base.FinishReload();

            shotgunInsertCount = 0;
        }

        private void UpdateProjectilesUI(int currentProjectiles)
        {
            // Shows "Reloading" during a reload, ∞ when the current count is -1, and otherwise
            // current/total, for example 4/12.
            worldMode.ShooterUI.projectilesText.text = Reloading ? "Reloading" : currentProjectiles == -1 ? "∞" : string.Format("{0}/{1}", currentProjectiles, Projectiles);
        }

        protected override void Attack(int syncFrame, int aimAngle)
        {
            base.Attack(syncFrame, aimAngle);

            Vector2 position = transform.position;

            PlayerNetwork playerNetwork = worldMode.PlayerController.PlayerNetwork;
            // The message carries positions as integer thousandths, so x 3.2567 is sent as 3256;
            // speed, damage and damage multiplier are sent as ints as well. In Deathmatch the team
            // id is the player's own id, so each player is a team of one; other modes send -1.
            worldMode.OnLinearProjectileMessage(new LinearProjectileMessage
            {
                id =            ProjectileId,
                statEffectIds = projectileHitStatEffectIds.ToArray(),
                ownerId =       playerNetwork.Id,
                teamId =        worldMode.World.WorldDatum.Mode == Data.WorldDatumMode.Deathmatch ? playerNetwork.Id : -1,
                x =             (int)(position.x * 1000),
                y =             (int)(position.y * 1000),
                angle =         aimAngle,
                weaponId =      StatObject.Datum.Id,
                speed =         (int)ProjectileSpeed,
                projectiles =   ProjectilesPerAttack,
                projectilesPerAttackSpread = ProjectilesPerAttackSpread,
                pierce =        ProjectilePierce,
                time =          DVTileWorld.TimeToMilliseconds(worldMode.World.Time),
                damage =        (int)Damage,
                damageMultiplier = (int)DamageMultiplier
            });
        }
    }
}
