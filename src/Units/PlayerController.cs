/*
 * Drives the locally controlled player. Each Update reads input, or an empty input while stunned
 * or typing, and rolls back to the last fixed-step snapshot. It then runs as many whole sync steps
 * as the elapsed time allows and finishes with a partial move for the leftover time. Every whole
 * step stores a snapshot and, when RequireServer is set, sends a PlayerMoveMessage. Tile effects
 * reported by the base class go to handlers for keys, doors, portals, checkpoints, finish and
 * triggers; these change tile session state, mark tiles dirty and send WorldSyncMessages, or hand
 * pickups straight to worldMode when no server is required. Init must run before Start, because
 * Start reads worldMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.UI;
using VALVOLIX.Utils;
using GameModes;
using Torvovik;
using Torvovik.Audio;
using Torvovik.Client;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using UnityEngine;
using Weapons;

namespace Units
{
    public class PlayerController : PlayerNetworkController
    {
        /// <summary>
        /// Sync appends one snapshot for every whole sync step; the partial per-frame snapshot
        /// built in Update is not added here.
        /// </summary>
        private readonly UnitMovementSnapshotHistory snapshotHistory = new UnitMovementSnapshotHistory();

        public PlayerUnit PlayerUnit { get; private set; }
        public PlayerAnimator PlayerAnimator { get; private set; }

        /// <summary>
        /// When false, movement and AFK messages are not sent, and coin, experience, powerup and
        /// weapon pickups are applied locally through worldMode.OnWorldSyncMessage instead.
        /// </summary>
        public bool RequireServer { get; set; } = true;
        /// <summary>
        /// Colors of the keys picked in the current run. Doors open for these colors, a non-empty
        /// list enables the restart button, and a copy is taken as checkpointKeyColors when a
        /// checkpoint is reached.
        /// </summary>
        private readonly List<uint> keyColors = new List<uint>();

        private TileTooltipUI tileTooltip;
        /// <summary>
        /// Shifts the tooltip 1.2 world units above the tile's position.
        /// </summary>
        private readonly Vector2 tileTooltipOffset = new Vector2(0, 1.2f);

        /// <summary>
        /// SyncFrame counts whole sync steps and is only incremented in Sync; FinishSyncFrame holds
        /// the SyncFrame value at the moment the finish tile was reached.
        /// </summary>
        private int SyncFrame { get; set; }
        private int FinishSyncFrame { get; set; }

        /// <summary>
        /// A single instance that GetPlayerMoveMessage refills before every send, so no new message
        /// is allocated per step.
        /// </summary>
        private readonly PlayerMoveMessage playerMoveMessage = new PlayerMoveMessage();

        private WorldMode worldMode;

        /// <summary>
        /// checkpointTile and finishTile are null until reached; they drive the restart button and
        /// the runner timer.
        /// </summary>
        private DVTile checkpointTile;
        private DVTile finishTile;
        /// <summary>
        /// Copy of keyColors taken when the checkpoint was reached; null when there is no
        /// checkpoint, and that null is the test OnRespawnCommand uses before RestoreKeys.
        /// </summary>
        private List<uint> checkpointKeyColors;
        /// <summary>
        /// Kept so that InitMode can remove the previous mode's notification before adding a new
        /// one.
        /// </summary>
        private NotificationUI modeSpecificNotificationUI;

        /// <summary>
        /// Horizontal VelocityDelta must exceed this in either direction before running animations
        /// are chosen.
        /// </summary>
        private const float RunAnimationThreshold = 0.05f;
        
        /// <summary>
        /// Holding a weapon needs the game focused, the pointer off the UI and no input field
        /// focused; further conditions may be added elsewhere.
        /// </summary>
        private void Awake()
        {
            CanHoldWeaponConditions.Add(() => MainUI.GameFocused);
            CanHoldWeaponConditions.Add(() => !MainUI.Instance.IsPointerOverUI);
            CanHoldWeaponConditions.Add(() => !DVInputField.FocusedAny);
            
            tileTooltip = MainUI.Instance.screenSpaceWorldUI.tileTooltipUI;
        }

        private void Start()
        {
			// This condition is added in Start, not Awake: the player can hold a weapon only when
			// the weapon has a datum.
			CanHoldWeaponConditions.Add(() => Weapon.StatObject.Datum != null);

            // Starts the AFK timer from the moment the controller starts.
            lastKeyTime = Time.time;
            
            // Passes isShooter false and editor false, so only the runner timer branch of InitMode
            // can apply here. worldMode must already be set by Init.
            InitMode(worldMode.MatchDatum.WorldDatum.Mode, false, false);
        }

        /// <summary>
        /// Stores the mode, finds the unit and animator among the children, and registers the
        /// respawn and restart console commands.
        /// </summary>
        public void Init(WorldMode worldMode)
        {
            this.worldMode = worldMode;
            
            PlayerUnit = GetComponentInChildren<PlayerUnit>();
            PlayerAnimator = GetComponentInChildren<PlayerAnimator>();
            
            // Called directly so the legs animator events are hooked now, and subscribed so they
            // are hooked again each time the animator raises Initialized.
            PlayerAnimatorOnInitialized();
            PlayerAnimator.Initialized += PlayerAnimatorOnInitialized;
            
            DVConsole.AddCommand(OnRespawnCommand, DVConsoleCommand.respawn);
            DVConsole.AddCommand(OnRestartCommand, DVConsoleCommand.restart);
        }

        /// <summary>
        /// Rebuilds mode-dependent state and can be called again, for example from the editor. The
        /// old mode notification is removed first so timers don't stack.
        /// </summary>
        public void InitMode(WorldDatumMode mode, bool isShooter, bool editor)
        {
            if (modeSpecificNotificationUI != null)
            {
                worldMode.NotificationsUI.Remove(modeSpecificNotificationUI);
            }

            // In the editor, a shooter world whose player has no weapon gets WeaponData.Get(0). A
            // non-shooter world clears the weapon, but only when it has no weapon tiles at all.
            if (editor)
            {
                worldMode.SetPlayerControllerClass();

                var weaponDatum = PlayerUnit.ShootingWeapon.StatObject.Datum;
                if (isShooter)
                {
                    if (weaponDatum == null)
                    {
                        PlayerUnit.ShootingWeapon.Init(WeaponData.Get(0), SyncFrame);
                    }
                }
                else if (weaponDatum != null && worldMode.World.Cache.GetOrCreate(DVTileCacheId.Weapon).Count == 0)
                {
                    PlayerUnit.ShootingWeapon.Init(null, SyncFrame);
                }
            }

            // Runner timer. The callback receives the text currently shown and returns the new
            // text.
            if (mode == WorldDatumMode.Runner)
            {
                modeSpecificNotificationUI = worldMode.NotificationsUI.Add(currentText =>
                {
                    // Before the finish, shows the elapsed time since spawn, clamped at 0.
                    // Example: SpawnSyncFrame 100 and SyncFrame 250 give 150 frames, which
                    // SyncFrameToTime turns into seconds.
                    if (finishTile == null)
                    {
                        var runTime = SyncFrame - SpawnSyncFrame;

                        if (runTime < 0)
                        {
                            runTime = 0;
                        }

                        // The ?? "" keeps the notification text non-null if the formatter returns
                        // null.
                        return DateUtils.SecondsToString(DVTileWorld.SyncFrameToTime(runTime)) ?? "";
                    }
                    else
                    {
                        // Once the shown text starts with "Finish", it is returned unchanged, so
                        // the finish time is formatted only once and then frozen.
                        if (!currentText.StartsWith("Finish"))
                        {
                            var runTime = FinishSyncFrame - SpawnSyncFrame;

                            if (runTime < 0)
                            {
                                runTime = 0;
                            }

                            return $"Finish: {DateUtils.SecondsToStringWithMilliseconds(DVTileWorld.SyncFrameToTime(runTime))}";
                        }

                        return currentText;
                    }
                }, float.MaxValue);
            }
        }

        /// <summary>
        /// Puts a PlayerCamera on the shared camera that follows this transform, snaps the camera
        /// onto the player, and refreshes the tile tooltip whenever the view updates. OnDestroy
        /// undoes both the component and the subscription.
        /// </summary>
        public void InitCamera()
        {
            var cameraObject = DVCamera2D.Instance.cam.gameObject;
            var playerCamera = cameraObject.AddComponent<PlayerCamera>();
            playerCamera.DefaultLookAt = () => transform.position;

            DVCamera2D.Instance.cam.transform.position = transform.position;
            DVCamera2D.Instance.ViewUpdated += OnViewUpdated;
        }

        private void PlayerAnimatorOnInitialized()
        {
            PlayerAnimator.SkinLegsAnimator.AnimationChanged += OnAnimationChanged;
            PlayerAnimator.SkinLegsAnimator.AnimationEnded += OnAnimationEnded;
        }

        private void OnDestroy()
        {
            Destroy(DVCamera2D.Instance.cam.gameObject.GetComponent<PlayerCamera>());
            DVCamera2D.Instance.ViewUpdated -= OnViewUpdated;
        }

        /// <summary>
        /// Cooldowns in World.Time units: 1 in general, 20 in Deathmatch.
        /// </summary>
        private const int RespawnCooldown = 1;
        private const int RespawnCooldownDeathmatch = 20;
        private float respawnTime;
        /// <summary>
        /// A respawnTime of 0 means no respawn yet, so the first one is always allowed; the editor
        /// skips the cooldown. Example: in Deathmatch with respawnTime 50 and World.Time 62, 12
        /// &lt; 20 so the respawn is refused.
        /// </summary>
        private bool CanRespawn => respawnTime == 0 || World.Time - respawnTime >= GetRespawnCooldown || worldMode.MatchDatum.Editor;

        private int GetRespawnCooldown
        {
            get
            {
                return worldMode.MatchDatum.WorldDatum.Mode != WorldDatumMode.Deathmatch ? RespawnCooldown : RespawnCooldownDeathmatch;
            }
        }

        /// <summary>
        /// Refused respawns report the remaining time rounded up. With the numbers above, Ceil(20 -
        /// 12) shows 8s.
        /// </summary>
        private void OnRespawnCommand()
        {
            if (CanRespawn)
            {
                // In non-shooter worlds every door and key is reset, and then the keys held at the
                // checkpoint are restored if one exists. ResetKeys clears keyColors before
                // RestoreKeys appends the checkpoint colors, so no color is listed twice.
                if (!World.WorldDatum.IsShooter)
                {
                    ResetKeys();
                    if (checkpointKeyColors != null)
                    {
                        RestoreKeys();
                    }
                }

                Respawn();
            }
            else
            {
                WorldMenuUI.Instance.notificationsUI.Add(
                    $"Respawn is on cooldown ({Mathf.Ceil(GetRespawnCooldown - (worldMode.World.Time - respawnTime))}s)", 5f);
                DVConsole.Log($"[{nameof(PlayerController)}] Respawn is on cooldown ({Mathf.Ceil(GetRespawnCooldown - (worldMode.World.Time - respawnTime))}s)");
            }
        }

        /// <summary>
        /// Records the time before killing the unit, so the cooldown counts from this call. The
        /// source string tags the HealthTick as "respawn" or "restart".
        /// </summary>
        private void Respawn(string source = "respawn")
        {
            respawnTime = World.Time;
            
            PlayerUnit.Kill(new HealthTick
            {
                Source = source,
            });
        }

        /// <summary>
        /// A full restart that is silently ignored while the cooldown runs, unlike respawn, which
        /// shows a message. UpdateRestartButton runs after all resets, so the button reflects the
        /// cleared state.
        /// </summary>
        private void OnRestartCommand()
        {
            if (CanRespawn)
            {
                ResetCheckpoint();
                ResetFinish();
                ResetKeys();
                ResetEditor();
                UpdateRestartButton();

                Respawn("restart");
            }
        }

        /// <summary>
        /// Editor only. It clears the weapon in non-shooter worlds, rewinds World.Time to 0, and
        /// destroys and rebuilds every spawner's spawns for time 0.
        /// </summary>
        private void ResetEditor()
        {
            if (worldMode.Match.MatchDatum.Editor)
            {
                if (!World.WorldDatum.IsShooter)
                {
                    ResetWeapon();
                }

                World.Time = 0;
                
                var spawners = World.Cache.GetOrCreate(DVTileCacheId.Spawner);
                
                foreach (var spawner in spawners)
                {
                    spawner.TileUnitSpawner.DestroySpawns();
                    spawner.TileUnitSpawner.UpdateSpawns(0);
                }
            }
        }

        /// <summary>
        /// Clears the local checkpoint, then sends a null checkpoint, which goes out as row 0,
        /// column 0 and value 0.
        /// </summary>
        private void ResetCheckpoint()
        {
            if (checkpointTile != null)
            {
                RemoveCheckpoint();
                SendCheckpoint(null);
            }
        }

        private void ResetFinish()
        {
            if (finishTile != null)
            {
                RemoveFinish();
            }
        }

        /// <summary>
        /// Relocks every unlocked door and unpicks every key. Tiles are marked dirty only when
        /// their state actually changes; for keys, that is when SetPicked reports true.
        /// </summary>
        private void ResetKeys()
        {
            var doors = World.Cache.GetOrCreate(DVTileCacheId.Door33);

            foreach (var door in doors)
            {
                if (door.PropertiesSession.Unlocked)
                {
                    door.PropertiesSession.Unlocked = false;
                    World.Dirty.SetDirty(door, false);
                }
            }

            var keys = World.Cache.GetOrCreate(DVTileCacheId.Key);

            foreach (var key in keys)
            {
                if (key.SetPicked(false))
                {
                    World.Dirty.SetDirty(key, false);
                }
            }

            keyColors.Clear();
        }

        /// <summary>
        /// Clears the weapon datum, stamped with the current SyncFrame.
        /// </summary>
        private void ResetWeapon()
        {
            Weapon.Init(null, SyncFrame);
        }

        /// <summary>
        /// Requires checkpointKeyColors to be non-null. It unlocks doors and re-picks keys whose
        /// colors were held at the checkpoint; a tile with no color compares as 0.
        /// </summary>
        private void RestoreKeys()
        {
            var doors = World.Cache.GetOrCreate(DVTileCacheId.Door33);

            foreach (var door in doors)
            {
                if (checkpointKeyColors.Contains(door.Properties.Color.GetValueOrDefault()) && !door.PropertiesSession.Unlocked)
                {
                    door.PropertiesSession.Unlocked = true;
                    World.Dirty.SetDirty(door, false);
                }
            }

            var keys = World.Cache.GetOrCreate(DVTileCacheId.Key);

            foreach (var key in keys)
            {
                if (checkpointKeyColors.Contains(key.Properties.Color.GetValueOrDefault()) && key.SetPicked(true))
                {
                    World.Dirty.SetDirty(key, false);
                }
            }

            keyColors.AddRange(checkpointKeyColors);
        }

        /// <summary>
        /// Fills the shared message from the current state. Position is sent in thousandths and
        /// truncated toward zero: x = 3.1417 becomes 3141, and -0.0005 becomes 0.
        /// </summary>
        private PlayerMoveMessage GetPlayerMoveMessage
        {
            get
            {
                playerMoveMessage.syncFrame = SyncFrame;
                var position = (Vector2) transform.position;
                playerMoveMessage.x = (int) (position.x * 1000f);
                playerMoveMessage.y = (int) (position.y * 1000f);
                playerMoveMessage.canHoldWeapon = CanHoldWeapon;
                // Attack is dropped while the pointer is over any UI object, even if the attack
                // input is pressed.
                playerMoveMessage.attack = !MainUI.Instance.EventSystem.IsPointerOverGameObject() && UnitInput.Attack;
                playerMoveMessage.aimAngle = UnitInput.AimAngle;
                playerMoveMessage.reload = UnitInput.Reload;
                playerMoveMessage.interact = UnitInput.Interact;
                playerMoveMessage.ability = UnitInput.Ability;
                playerMoveMessage.flipX = PlayerAnimator.SkinLegsAnimator.DVRenderer.FlipX;
                playerMoveMessage.zRotation = (int) PlayerAnimator.SkinLegsAnimator.SpriteRenderer.transform.rotation.eulerAngles.z;

                // PlayerAnimation.idle stays only when there is no animation. When an id fails to
                // parse, Enum.TryParse sets the out value to the enum's default value and a
                // warning is logged.
                var noWeaponHoldingAnimationId = PlayerAnimation.idle;
                if (PlayerAnimator.GetSkinLegsOrLegsBAnimation != null && !Enum.TryParse(PlayerAnimator.GetSkinLegsOrLegsBAnimation.Id, out noWeaponHoldingAnimationId))
                {
                    DVConsole.LogWarning($"[{nameof(PlayerController)}] {PlayerAnimator.GetSkinLegsOrLegsBAnimation.Id} doesn't exist in {nameof(PlayerAnimation)}");
                }
                
                var weaponHoldingAnimationId = PlayerAnimation.idle;
                if (PlayerAnimator.SkinHeadAnimator.Animation != null && !Enum.TryParse(PlayerAnimator.SkinHeadAnimator.Animation.Id, out weaponHoldingAnimationId))
                {
                    DVConsole.LogWarning($"[{nameof(PlayerController)}] {PlayerAnimator.SkinHeadAnimator.Animation.Id} doesn't exist in {nameof(PlayerAnimation)}");
                }
                
                playerMoveMessage.noWeaponHoldingAnimationId = (int)noWeaponHoldingAnimationId;
                playerMoveMessage.weaponHoldingAnimationId = (int)weaponHoldingAnimationId;
                return playerMoveMessage;
            }
        }

        /// <summary>
        /// Time left over after the last whole sync step; it is always below DVTileWorld.SyncRate
        /// after Update's loop.
        /// </summary>
        private float syncTime;

        /// <summary>
        /// Set by FlipAndRotate during movement, so that Update flips by acceleration only when no
        /// movement routine has set the facing this frame.
        /// </summary>
        private bool flippedThisFrame;

        private float lastKeyTime;
        private bool isAFK;

        /// <summary>
        /// Sends a status message only when the value changes. The second argument is true here,
        /// while movement messages pass false.
        /// </summary>
        private bool IsAFK
        {
            get => isAFK;
            set
            {
                if (isAFK == value)
                    return;
                isAFK = value;
                if (RequireServer)
                {
                    Main.Client?.Network.Send(new PlayerStatusMessage { isAFK = value }, true);
                }
            }
        }

        private void Update()
        {
            // Input is blanked while stunned, typing or in the console. Otherwise the aim input
            // gets a random spread within plus or minus the weapon's ProjectileOffset.
            UnitInput =
                Stunned || DVInputField.FocusedAny || DVConsoleUI.IsActive ? new UnitInput() : UnitInput.Get(transform.position, UnityEngine.Random.Range(-Weapon.ProjectileOffset, Weapon.ProjectileOffset));
            // Undoes last frame's partial move by restoring the last whole-step state, so partial
            // moves never build up.
            if (LastSnapshot != null)
            {
                RollbackToSnapshot(LastSnapshot);
            }

            // Fixed-step accumulator. With a hypothetical SyncRate of 0.02, leftover 0.015 plus
            // deltaTime 0.03 gives 0.045: two Sync calls run and 0.005 remains for the partial
            // move.
            syncTime += Time.deltaTime;
            while (syncTime >= DVTileWorld.SyncRate)
            {
                syncTime -= DVTileWorld.SyncRate;
                Sync();
            }

            // The partial move uses the current SyncFrame and the leftover time. Its snapshot is
            // flagged true, is not stored in history, and is rolled back next frame.
            var snapshot = new UnitMovementSnapshot(SyncFrame, UnitInput, null, true);
            Move(snapshot, syncTime);

            // Flips by acceleration only if no movement routine flipped this frame; the flag is
            // then reset for the next frame.
            if (!flippedThisFrame)
            {
                FlipByAcceleration();
            }

            flippedThisFrame = false;

            if (!CanHoldWeapon)
            {
                Weapon.WeaponAnimator.Stop();
            }
            
            // Any key clears AFK. Otherwise AFK is set once no key has been pressed for longer
            // than AFKThreshold.
            if (TorvovikInput.AnyKey)
            {
                lastKeyTime = Time.time;
                IsAFK = false;
            }
            else if (Time.time - lastKeyTime > AFKThreshold)
            {
                IsAFK = true;
            }
        }
        
        /// <summary>
        /// Shows the tooltip of the main part of the tile under the unit, if it has one; otherwise
        /// the tooltip is hidden.
        /// </summary>
        private void OnViewUpdated()
        {
            var tile = Tile?.MainPart;

            if (tile != null && !string.IsNullOrEmpty(tile.Properties.Tooltip))
            {
                tileTooltip.SetTextAndActive(tile.Properties.Tooltip, tile.Position.AsVector2 + tileTooltipOffset);
            }
            else
            {
                tileTooltip.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// SyncFrame is incremented first, so the snapshot carries the new frame. The result is
        /// computed from the previous LastSnapshot, which is why LastSnapshot is replaced only
        /// after it.
        /// </summary>
        private void Sync()
        {
            SyncFrame++;

            var snapshot = new UnitMovementSnapshot(SyncFrame, UnitInput, null, false);
            snapshotHistory.Snapshots.Add(snapshot);

            Move(snapshot);

            snapshot.Result = ToSnapshotResult(LastSnapshot);
            LastSnapshot = snapshot;

            if (!RequireServer)
            {
                return;
            }
            
            var playerMoveMessage = GetPlayerMoveMessage;
            Main.Client?.Network.Send(playerMoveMessage, false);
        }

        /// <summary>
        /// While a checkpoint is active the original spawn frame is kept, so the runner timer keeps
        /// counting from the first spawn after a checkpoint respawn.
        /// </summary>
        protected override void SetSpawnSyncFrame()
        {
            if (checkpointTile == null)
            {
                base.SetSpawnSyncFrame();
            }
        }

        private ChanneledActionUI channeledInteractUI;
        
        /// <summary>
        /// Attaches a fill-bar UI to the channeled interact that the base class has just created.
        /// </summary>
        protected override void CreateChanneledInteract()
        {
            base.CreateChanneledInteract();
            channeledInteractUI = gameObject.AddComponent<ChanneledActionUI>();
            channeledInteractUI.Init(ChanneledInteract);
        }

        /// <summary>
        /// The fill bar is enabled only when the base class actually started a channel.
        /// </summary>
        protected override bool ChannelInteract(DVTile tile, int syncFrame, ChannelCompletedHandler channelCompletedHandler)
        {
            var result = base.ChannelInteract(tile, syncFrame, channelCompletedHandler);
            if (result)
            {
                channeledInteractUI.EnableFillBar();
            }
            return result;
        }

        /// <summary>
        /// A tile without a tile object counts as colliding; otherwise the unit's box collider must
        /// touch the tile's collider.
        /// </summary>
        private bool CollidingWith(DVTile tile)
        {
            return !tile.TileObjectExists || DVPhysics.BoxCollidersTouching(Controller.BoxCollider2D, tile.TileObject.Collider);
        }
        
        /// <summary>
        /// Two independent chains run on each call. The first handles weapon and high-jump effects,
        /// and the second handles key, finish, portal, door, checkpoint and trigger effects. Any
        /// effect not matched by the interact cases, TRIGGER included, reaches the final
        /// ApplyEffect.
        /// </summary>
        protected override void OnEffect(DVTile tile, bool interact, int syncFrame)
        {
            base.OnEffect(tile, interact, syncFrame);

            if (tile.Parameters.Effect == TileEffect.WEAPON_ATTACK)
            {
                OnEffectWeaponAttack(tile, syncFrame);
            }
            else if (tile.Parameters.Effect == TileEffect.WEAPON_ATTACK_TRIGGERED)
            {
                OnEffectWeaponAttackTriggered(tile, syncFrame);
            }
            else if (tile.Parameters.Effect == TileEffect.HIGH_JUMP_FALL)
            {
                OnEffectHighJumpFall(tile);
			}

			if (tile.Parameters.Effect == TileEffect.KEY)
            {
                OnEffectKey(tile);
			}
			else if (tile.Parameters.Effect == TileEffect.FINISH)
			{
				OnEffectFinish(tile);
			}
			else if (tile.Parameters.Effect == TileEffect.PORTAL)
            {
                OnEffectPortal(tile);
			}
			else if (tile.Parameters.Effect == TileEffect.DOOR)
            {
                if (interact)
                {
                    OnEffectDoor(tile, syncFrame);
                }
			}
            else if (tile.Parameters.Effect == TileEffect.CHECKPOINT)
			{
                OnEffectCheckpoint(tile);
            }
			else
            {
                // A TRIGGER applies at once and reports only when ApplyEffect returns true. The
                // interact variants start a channel, and the effect is applied when the channel
                // completes.
                if (tile.Parameters.Effect == TileEffect.TRIGGER)
                {
                    if (tile.ApplyEffect(interact, World.Time))
                    {
                        OnEffectInteracted(tile, tile.Triggered);
                    }
                }

                if (tile.Parameters.Effect == TileEffect.INTERACT_TRIGGER)
                {
                    // An interact trigger can be used only while not triggered. A reverse trigger
                    // can be used any time the player interacts, and a repair tile only while
                    // Broken.
                    if (interact && !tile.Triggered)
                    {
                        ChannelInteract(tile, syncFrame, () =>
                        {
                            if (tile.ApplyEffect(true, World.Time))
                            {
                                OnEffectInteracted(tile, tile.Triggered);
                            }
                        });
                    }
                }
                else if (tile.Parameters.Effect == TileEffect.INTERACT_REVERSE_TRIGGER)
                {
                    if (interact)
                    {
                        ChannelInteract(tile, syncFrame, () =>
                        {
                            if (tile.ApplyEffect(true, World.Time))
                            {
                                OnEffectInteracted(tile, tile.Triggered);
                            }
                        });
                    }
                }
                else if (tile.Parameters.Effect == TileEffect.INTERACT_REPAIR)
                {
                    if (interact && tile.PropertiesSession.Broken)
                    {
                        ChannelInteract(tile, syncFrame, () =>
                        {
                            if (tile.ApplyEffect(true, World.Time))
                            {
                                OnEffectInteracted(tile, tile.Triggered);
                            }
                        });
                    }
                }
                else
                {
                    tile.ApplyEffect(interact, World.Time);
                }
            }
        }

        /// <summary>
        /// Damage uses the tile's weapon damage and element, and is applied only when the unit
        /// touches the tile and the tile weapon's TryAttack succeeds for this frame.
        /// </summary>
        private void OnEffectWeaponAttack(DVTile tile, int syncFrame)
        {
            if (CollidingWith(tile) && tile.Weapon.TryAttack(syncFrame))
            {
                PlayerUnit.ApplyDamage(new HealthTick
                {
                    Source = $"Tile-{tile.Parameters.TileId}",
                    Value = tile.Parameters.Weapon.Damage,
                    Element = tile.Parameters.Weapon.Element
                });
            }
        }

        /// <summary>
        /// Same as a weapon attack, but only while the tile is triggered.
        /// </summary>
        private void OnEffectWeaponAttackTriggered(DVTile tile, int syncFrame)
        {
            if (tile.Triggered)
            {
                OnEffectWeaponAttack(tile, syncFrame);
            }
        }

        /// <summary>
        /// Works only in the air. A tile rotated 180 launches the player down while moving up; any
        /// other rotation launches up while falling. Example: VelocityDelta.y = -4 and JumpForce 10
        /// add 4 * 1.3 + 15 = 20.2 upward.
        /// </summary>
        private void OnEffectHighJumpFall(DVTile tile)
        {
            if (!Controller.IsGrounded)
            {
                if (tile.Properties.Rotation == 180)
                {
                    if (VelocityDelta.y > 0)
                    {
                        AddVelocity(0, -VelocityDelta.y * 1.3f + -JumpForce * 1.5f);
                        tile.SetTriggered(true, true);
                    }
                }
                else if (VelocityDelta.y < 0)
                {
                    AddVelocity(0, -VelocityDelta.y * 1.3f + JumpForce * 1.5f);
                    tile.SetTriggered(true, true);
                }
            }
        }

        /// <summary>
        /// Picking an unpicked key unlocks every door of its color and marks every key of that
        /// color as picked. A key with no color adds 0 to keyColors, but the nullable comparison
        /// matches no door or key.
        /// </summary>
        private void OnEffectKey(DVTile tile)
        {
            if (!tile.PropertiesSession.Picked)
            {
                var color = tile.Properties.Color.GetValueOrDefault();
                if (!keyColors.Contains(color))
                {
                    keyColors.Add(color);
                }
                
                var doors = World.Cache.GetOrCreate(DVTileCacheId.Door33);

                foreach (var door in doors)
                {
                    if (door.Properties.Color.GetValueOrDefault() == tile.Properties.Color)
                    {
                        door.PropertiesSession.Unlocked = true;
                        World.Dirty.SetDirty(door, false);
                    }
                }
                
                var keys = World.Cache.GetOrCreate(DVTileCacheId.Key);

                foreach (var key in keys)
                {
                    if (key.Properties.Color.GetValueOrDefault() == tile.Properties.Color)
                    {
                        key.SetPicked(true);
                        World.Dirty.SetDirty(key, false);
                    }
                }

                UpdateRestartButton();

                AudioManager.AddSFX2D("Pickups/key");
            }
        }

        /// <summary>
        /// Only the first finish tile reached per run counts; it stores the frame and sends the
        /// elapsed frames since spawn.
        /// </summary>
        private void OnEffectFinish(DVTile tile)
        {
            if (finishTile == null && !tile.Triggered)
            {
                tile.SetTriggered(true, true);

                finishTile = tile;
                FinishSyncFrame = SyncFrame;

                UpdateRestartButton();
                SendFinish(tile);
            }
        }

        /// <summary>
        /// Requires finishTile to be non-null; ResetFinish checks this first.
        /// </summary>
        private void RemoveFinish()
        {
            finishTile.SetTriggered(false, true);
            finishTile = null;
        }

        private void SendFinish(DVTile tile)
        {
            var client = Main.Client?.Network;

            client?.Send(new WorldSyncMessage
            {
                rows = new[] { tile?.Row ?? 0 },
                columns = new[] { tile?.Column ?? 0 },
                syncKinds = new[] { (int)WorldSyncKind.PickupFinish },
                syncValues = new[] { SyncFrame - SpawnSyncFrame }
            });
        }

        /// <summary>
        /// reversePortals is set once a portal is taken through its WiredBy links. lastPortal is
        /// the portal the player arrived on, and OnEffectEnd clears both.
        /// </summary>
        private bool reversePortals;
        private DVTile lastPortal;

        /// <summary>
        /// Works only on triggered portals. Outgoing wires go to a random linked portal with the
        /// same effect. Otherwise WiredBy links are used, but only when the player has not just
        /// arrived on this portal or is already reversing. Example: after A to B, B's WiredBy holds
        /// A, but lastPortal is B, so there is no bounce back.
        /// </summary>
        private void OnEffectPortal(DVTile tile)
        {
            if (tile.Triggered)
            {
                if (!reversePortals && tile.Properties.Wires is {Count: > 0})
                {
                    var linkedWirePortals = tile.Properties.Wires.Select(position => World.Get(position)).Where(linkedPortal => linkedPortal != null && linkedPortal.Parameters.Effect == tile.Parameters.Effect).ToList();
                    if (linkedWirePortals.Count > 0)
                    {
                        OnEffectPortalImpl(linkedWirePortals[UnityEngine.Random.Range(0, linkedWirePortals.Count)]);
                    }
                }
                else if (lastPortal == null || reversePortals)
                {
                    if (tile.PropertiesSession.WiredBy is {Count: > 0})
                    {
                        var linkedWiredByPortals = tile.PropertiesSession.WiredBy.Select(position => World.Get(position)).Where(linkedPortal => linkedPortal != null && linkedPortal.Parameters.Effect == tile.Parameters.Effect).ToList();
                        if (linkedWiredByPortals.Count > 0)
                        {
                            OnEffectPortalImpl(linkedWiredByPortals[UnityEngine.Random.Range(0, linkedWiredByPortals.Count)]);
                            reversePortals = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// lastPortal is set before the move so that OnEffectEnd and OnEffectPortal can recognise
        /// the arrival tile.
        /// </summary>
        private void OnEffectPortalImpl(DVTile tile)
        {
            lastPortal = tile;
            transform.position = lastPortal.Position.AsVector2;
            AudioManager.AddSFX("Tiles/portal").transform.position = tile.Position.AsVector2;
        }

        /// <summary>
        /// A door passes if it is triggered, the player holds a key of its color, or its
        /// "triggered" property is not editable. Outgoing wires take priority over WiredBy. The
        /// destination is picked at random only when the channel completes.
        /// </summary>
        private void OnEffectDoor(DVTile tile, int syncFrame)
        {
            if (tile.Triggered || keyColors.Contains(tile.Properties.Color.GetValueOrDefault()) || !(tile.Parameters.EditableProperties?.Contains("triggered") ?? false))
            {
                if (tile.Properties.Wires is {Count: > 0})
                {
                    var linkedWireDoors = tile.Properties.Wires.Select(position => World.Get(position)).Where(linkedDoor => linkedDoor != null && linkedDoor.Parameters.Effect == tile.Parameters.Effect).ToList();

                    if (linkedWireDoors.Count > 0)
                    {
                        ChannelInteract(tile, syncFrame, () =>
                        {
                            transform.position = linkedWireDoors[UnityEngine.Random.Range(0, linkedWireDoors.Count)].Position.AsVector2;
                        });
                    }
                }
                else if ((tile.PropertiesSession.WiredBy ?? new List<DVTilePosition>()).Count > 0)
                {
                    var linkedWiredByDoors = tile.PropertiesSession.WiredBy.Select(position => World.Get(position)).Where(linkedDoor => linkedDoor != null && linkedDoor.Parameters.Effect == tile.Parameters.Effect).ToList();
                    if (linkedWiredByDoors.Count > 0)
                    {
                        ChannelInteract(tile, syncFrame, () =>
                        {
                            transform.position = linkedWiredByDoors[UnityEngine.Random.Range(0, linkedWiredByDoors.Count)].Position.AsVector2;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Clears the spawn position and the checkpoint key copy, and untriggers the tile and marks
        /// it dirty. checkpointTile must be non-null.
        /// </summary>
        private void RemoveCheckpoint()
        {
            PlayerUnit.SpawnPosition = null;

            checkpointTile.SetTriggered(false, true);
            World.Dirty.SetDirty(checkpointTile, false);
            checkpointTile = null;

            checkpointKeyColors = null;
        }
        
        /// <summary>
        /// A different triggered checkpoint is removed first. SpawnPosition is set on every touch,
        /// but keys are copied and the checkpoint sent only on the first touch of an untriggered
        /// tile. Passing send as false applies it locally without a message.
        /// </summary>
        public void OnEffectCheckpoint(DVTile tile, bool send = true)
		{
            if (checkpointTile != null && checkpointTile.Triggered && checkpointTile != tile)
            {
                RemoveCheckpoint();
			}

            PlayerUnit.SpawnPosition = tile;
            
            if (!tile.Triggered)
            {
                tile.SetTriggered(true, true);
                checkpointTile = tile;
                checkpointKeyColors = new List<uint>(keyColors);

                UpdateRestartButton();

                if (send)
                {
                    SendCheckpoint(tile);
                }
            }
        }

        /// <summary>
        /// The value is 1 for a set checkpoint and 0 for a cleared one; a null tile sends row and
        /// column 0.
        /// </summary>
        private void SendCheckpoint(DVTile tile)
        {
            var client = Main.Client?.Network;
            
            client?.Send(new WorldSyncMessage
            {
                rows = new[] { tile?.Row ?? 0 },
                columns = new[] { tile?.Column ?? 0 },
                syncKinds = new[] { (int)WorldSyncKind.PickupCheckpoint },
                syncValues = new[] { tile != null ? 1 : 0 }
            });
        }

        /// <summary>
        /// The restart button shows in the editor or when there is any progress to reset
        /// (checkpoint, finish or keys); the placeholder shows otherwise.
        /// </summary>
        private void UpdateRestartButton()
        {
            var restartButtonActive = worldMode.Match.MatchDatum.Editor
                                      || checkpointTile != null
                                      || finishTile != null
                                      || keyColors.Count != 0;

            WorldMenuUI.Instance.restartButton.gameObject.SetActive(restartButtonActive);
            WorldMenuUI.Instance.restartPlaceholder.SetActive(!restartButtonActive);
        }

        /// <summary>
        /// Without a server, a successful coin pickup becomes a locally built WorldSyncMessage that
        /// carries the time, frame, tile and this player's id, and goes straight to worldMode.
        /// </summary>
        protected override bool OnEffectCoin(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectCoin(tile, syncFrame);
            
            if (result && !RequireServer)
            {
                worldMode.OnWorldSyncMessage(new WorldSyncMessage
                {
                    times = new [] { DVTileWorld.TimeToMilliseconds(World.Time) },
                    syncFrames = new[] { syncFrame },
                    rows = new[] { tile?.Row ?? 0 },
                    columns = new[] { tile?.Column ?? 0 },
                    ids = new[] { PlayerNetwork.Id },
                    syncKinds = new[] { (int)WorldSyncKind.PickupCoin },
                });
            }
            
            return result;
        }

        protected override bool OnEffectExperience(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectExperience(tile, syncFrame);
            
            if (result && !RequireServer)
            {
                worldMode.OnWorldSyncMessage(new WorldSyncMessage
                {
                    times = new [] { DVTileWorld.TimeToMilliseconds(World.Time) },
                    syncFrames = new[] { syncFrame },
                    rows = new[] { tile?.Row ?? 0 },
                    columns = new[] { tile?.Column ?? 0 },
                    ids = new[] { PlayerNetwork.Id },
                    syncKinds = new[] { (int)WorldSyncKind.PickupExperience },
                });
            }
            
            return result;
        }

        /// <summary>
        /// Every interacted tile except plain TRIGGER sends its new state as 1 for triggered and 0
        /// otherwise. Reverse triggers play the lever sound and all others play the button sound.
        /// </summary>
        protected override void OnEffectInteracted(DVTile tile, bool triggered)
        {
            base.OnEffectInteracted(tile, triggered);
            
            if (tile.Parameters.Effect != TileEffect.TRIGGER)
            {
                var client = Main.Client?.Network;
                
                client?.Send(new WorldSyncMessage
                {
                    times = new [] { DVTileWorld.TimeToMilliseconds(World.Time) },
                    rows = new[] { tile.Row },
                    columns = new[] { tile.Column },
                    syncKinds = new [] { (int)WorldSyncKind.Interact },
                    syncValues = new[] { !triggered ? 0 : 1 }
                });
            }

            if (tile.Parameters.Effect == TileEffect.INTERACT_REVERSE_TRIGGER)
            {
                AudioManager.AddSFX("Tiles/lever").transform.position = tile.Position.AsVector2;
            }
            else
            {
                AudioManager.AddSFX("Tiles/button").transform.position = tile.Position.AsVector2;
            }
        }

        /// <summary>
        /// Leaving a portal for a different tile that is not lastPortal resets the portal state. In
        /// every other case, including other portal exits, ApplyEffectEnd runs.
        /// </summary>
        protected override void OnEffectEnd(DVTile tile, DVTile newTile)
        {
            base.OnEffectEnd(tile, newTile);

            if (tile.Parameters.Effect == TileEffect.PORTAL && tile != newTile && newTile != lastPortal)
            {
                lastPortal = null;
                reversePortals = false;
            }
            else
            {
                tile.ApplyEffectEnd();                
            }
        }

        /// <summary>
        /// Without a server, the powerup id is picked locally at random, based on the art of the
        /// current weapon's datum.
        /// </summary>
        protected override bool OnEffectPowerup(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectPowerup(tile, syncFrame);
            
            if (result && !RequireServer)
            {
                worldMode.OnWorldSyncMessage(new WorldSyncMessage
                {
                    times = new [] { DVTileWorld.TimeToMilliseconds(World.Time) },
                    syncFrames = new[] { syncFrame },
                    rows = new[] { tile?.Row ?? 0 },
                    columns = new[] { tile?.Column ?? 0 },
                    ids = new[] { PlayerNetwork.Id },
                    syncKinds = new[] { (int)WorldSyncKind.PickupPowerup },
                    syncValues = new[] { Powerup.GetRandom(Weapon.StatObject.Datum?.Art).Id },
                });
            }
            
            return result;
        }

        /// <summary>
        /// Without a server, a random weapon datum id is picked locally and sent as the pickup
        /// value.
        /// </summary>
        protected override bool OnEffectWeapon(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectWeapon(tile, syncFrame);
            
            if (result && !RequireServer)
            {
                worldMode.OnWorldSyncMessage(new WorldSyncMessage
                {
                    times = new [] { DVTileWorld.TimeToMilliseconds(World.Time) },
                    syncFrames = new[] { syncFrame },
                    rows = new[] { tile?.Row ?? 0 },
                    columns = new[] { tile?.Column ?? 0 },
                    ids = new[] { PlayerNetwork.Id },
                    syncKinds = new[] { (int)WorldSyncKind.PickupWeapon },
                    syncValues = new[] { ShootingWeaponStatObject.GetRandomWeaponDatum().Id },
                });
            }
            
            return result;
        }

        /// <summary>
        /// Invisible players are ignored. Damage applies when the unit's weapon TryAttack succeeds
        /// for the current snapshot frame.
        /// </summary>
        protected override void OnTriggerTileObject(DVTileUnit tileUnit)
        {
            if (!PlayerUnit.Invisible.CurrentBool)
            {
                if (tileUnit.Weapon != null)
                {
                    if (tileUnit.Weapon.TryAttack(Snapshot.SyncFrame))
                    {
                        PlayerUnit.ApplyDamage(new HealthTick
                        {
                            Source = $"Tile-{tileUnit.Tile.Parameters.TileId}",
                            Value = tileUnit.Datum.Weapon.Damage,
                        });                        
                    }
                }
            }
        }

        /// <summary>
        /// Picks upper-body aim clips when a weapon can be held, then leg clips from ground state
        /// and velocity. Leg clips are limited to legs and feet when an aim clip has already been
        /// played.
        /// </summary>
        protected override void FallRunJump()
        {
            base.FallRunJump();

            var weaponAnimation = false;

            var isRunning = VelocityDelta.x < -RunAnimationThreshold || VelocityDelta.x > RunAnimationThreshold;
            var front = false;

            if (CanHoldWeapon)
            {
                var mousePosition = (Vector2) DVCamera2D.Instance.cam.ScreenToWorldPoint(TorvovikInput.MousePosition);
                var playerPosition = (Vector2) transform.position;
                // Atan2 gives degrees from +x, counter-clockwise. After subtracting 90 and
                // wrapping, 0 is up, 90 is left, 180 is down and 270 is right.
                var angle = (int) (Mathf.Atan2(mousePosition.y - playerPosition.y, mousePosition.x - playerPosition.x) * Mathf.Rad2Deg);
                angle = (angle - 90 + 360) % 360;

                // True for angles 0 to 179, the left half with the cursor left of the player, and
                // passed as flipX. Example: a cursor up and to the right at 45 degrees gives 315,
                // so no flip.
                var lookingRight = angle < 180;

                FlipAndRotate(lookingRight);

                // Folds both halves onto 0 (up) to 180 (down), so 315 becomes 45 and falls into
                // the 45-up band below.
                if (angle > 180)
                {
                    angle = 360 - angle;
                }

                // True when flipped and moving right, or unflipped and moving left; this selects
                // run_aim clips over run_backwards ones.
                front = (lookingRight && VelocityDelta.x > 0) || (!lookingRight && VelocityDelta.x < 0);

                // The shoot clips replace the idle aim clips for up to 2 sync frames after the
                // weapon's last attack.
                var recoil = SyncFrame - Weapon.Weapon.LastAttackSyncFrame <= 2;

                // Bands at 22, 68, 112 and 158 degrees map the folded angle to up, 45 up, level,
                // 45 down and down.
                if (angle < 22)
                {
                    PlayerAnimator.Play(isRunning ? front ? PlayerAnimation.run_aim_up : PlayerAnimation.run_backwards_aim_up : recoil ? PlayerAnimation.idle_shoot_up : PlayerAnimation.idle_aim_up,
                        WeaponHoldingAnimators);
                }
                else if (angle < 68)
                {
                    PlayerAnimator.Play(
                        isRunning ? front ? PlayerAnimation.run_aim_45_up : PlayerAnimation.run_backwards_aim_45_up :
                        recoil ? PlayerAnimation.idle_shoot_45_up : PlayerAnimation.idle_aim_45_up, WeaponHoldingAnimators);
                }
                else if (angle < 112)
                {
                    PlayerAnimator.Play(
                        isRunning ? front ? PlayerAnimation.run_aim : PlayerAnimation.run_backwards_aim :
                        recoil ? PlayerAnimation.idle_shoot : PlayerAnimation.idle_aim, WeaponHoldingAnimators);
                }
                else if (angle < 158)
                {
                    PlayerAnimator.Play(
                        isRunning ? front ? PlayerAnimation.run_aim_45_down : PlayerAnimation.run_backwards_aim_45_down : recoil
                            ? PlayerAnimation.idle_shoot_45_down
                            : PlayerAnimation.idle_aim_45_down, WeaponHoldingAnimators);
                }
                else
                {
                    PlayerAnimator.Play(
                        isRunning ? front ? PlayerAnimation.run_aim_down : PlayerAnimation.run_backwards_aim_down : recoil ? PlayerAnimation.idle_shoot_down : PlayerAnimation.idle_aim_down, WeaponHoldingAnimators);
                }

                weaponAnimation = true;

                // The weapon mirrors the torso clip id and flip, so it stays in step with the
                // body.
                if (PlayerAnimator.SkinTorsoAnimator.Animation != null)
                {
                    Weapon.WeaponAnimator.Play(PlayerAnimator.SkinTorsoAnimator.Animation.Id, PlayerAnimator.SkinTorsoAnimator.DVRenderer.FlipX);
                }
            }

            if (Controller.IsGrounded)
            {
                if (isRunning)
                {
                    // Moving in the front direction uses swagger instead of run. Run playback
                    // speed follows the velocity magnitude.
                    PlayerAnimator.Play(front ? PlayerAnimation.swagger : PlayerAnimation.run, anim => !weaponAnimation || NoWeaponHoldingAnimators(anim));
                    PlayerAnimator.UpdateAnimationTimeMultiplier(PlayerAnimation.run, VelocityDelta.magnitude);
                }
                else
                {
                    PlayerAnimator.Play(PlayerAnimation.idle, anim => !weaponAnimation || NoWeaponHoldingAnimators(anim));
                }
            }
            else
            {
                if (VelocityDelta.y > 0)
                {
                    PlayerAnimator.Play(PlayerAnimation.jump_up, anim => !weaponAnimation || NoWeaponHoldingAnimators(anim));
                }
                else
                {
                    // The jump_down filter skips animators already playing fall, so the delayed
                    // fall clip is not replaced by jump_down.
                    PlayerAnimator.Play(PlayerAnimation.jump_down, anim => (!weaponAnimation || NoWeaponHoldingAnimators(anim)) && (anim.Animation?.Id ?? "") != PlayerAnimation.fall.ToString());
                }
            }
        }

        /// <summary>
        /// No horizontal motion with zero or upward vertical motion gives swim_idle. Any diagonal
        /// motion, or pure downward motion, picks a clip and rotation from input; otherwise plain
        /// swim plays.
        /// </summary>
        protected override void Swim()
        {
            base.Swim();

            if (VelocityDelta.x == 0 && VelocityDelta.y >= 0)
            {
                PlayerAnimator.Play(PlayerAnimation.swim_idle);
            }
            else if ((VelocityDelta.x != 0 && VelocityDelta.y != 0) || (VelocityDelta.x == 0 && VelocityDelta.y < 0))
            {
                if (UnitInput.Right && UnitInput.Down)
                {
                    PlayerAnimator.Play(PlayerAnimation.swim_diagonal);
                    // Down-right faces unflipped and rotated -90, and down-left is flipped and
                    // rotated 90. Straight down keeps the flip and rotates toward it.
                    FlipAndRotate(false, null, -90);
                }
                else if (UnitInput.Left && UnitInput.Down)
                {
                    PlayerAnimator.Play(PlayerAnimation.swim_diagonal);
                    FlipAndRotate(true, null, 90);
                }
                else if (!UnitInput.Left && !UnitInput.Right && UnitInput.Down)
                {
                    PlayerAnimator.Play(PlayerAnimation.swim);
                    FlipAndRotate(null, zRotation: PlayerAnimator.SkinLegsAnimator.DVRenderer.FlipX ? 90 : -90);
                }
                else if ((UnitInput.Left || UnitInput.Right) && !UnitInput.Up && !UnitInput.Down)
                {
                    PlayerAnimator.Play(PlayerAnimation.swim);
                }
                else
                {
                    PlayerAnimator.Play(PlayerAnimation.swim_diagonal);
                }
            }
            else
            {
                PlayerAnimator.Play(PlayerAnimation.swim);
            }

            PlayerAnimator.UpdateAnimationTimeMultiplier(PlayerAnimation.swim, VelocityDelta.magnitude);
        }

        /// <summary>
        /// Climbing up with no horizontal motion plays climb, any horizontal motion plays
        /// climb_sideways, and everything else plays climb_idle. Sideways speed scales the climb
        /// clip's timing.
        /// </summary>
        protected override void Climb()
        {
            base.Climb();

            if (VelocityDelta.y > 0 && VelocityDelta.x == 0)
            {
                PlayerAnimator.Play(PlayerAnimation.climb);
                PlayerAnimator.UpdateAnimationTimeMultiplier(PlayerAnimation.climb, VelocityDelta.magnitude);
            }
            else if (VelocityDelta.x != 0)
            {
                PlayerAnimator.Play(PlayerAnimation.climb_sideways);
                PlayerAnimator.UpdateAnimationTimeMultiplier(PlayerAnimation.climb, VelocityDelta.magnitude);
            }
            else
            {
                PlayerAnimator.Play(PlayerAnimation.climb_idle);
            }
        }

        /// <summary>
        /// Clips change only when there is no vertical motion; any vertical motion keeps the
        /// current clip.
        /// </summary>
        protected override void ClimbH()
        {
            base.ClimbH();

            if (VelocityDelta.y == 0)
            {
                if (VelocityDelta.x == 0)
                {
                    PlayerAnimator.Play(PlayerAnimation.climb_h_idle);
                }
                else
                {
                    PlayerAnimator.Play(PlayerAnimation.climb_h);
                    PlayerAnimator.UpdateAnimationTimeMultiplier(PlayerAnimation.climb_h, VelocityDelta.magnitude);
                }
            }
        }

        protected override void GodMove()
        {
            base.GodMove();

            PlayerAnimator.Play(PlayerAnimation.idle);
        }

        /// <summary>
        /// Marks the frame as flipped, so Update's acceleration-based flip is skipped this frame.
        /// </summary>
        private void FlipAndRotate(bool? flipX = null, bool? flipY = null, float? zRotation = null)
        {
            flippedThisFrame = true;
            PlayerAnimator.FlipAndRotate(flipX, flipY, zRotation);
        }

        /// <summary>
        /// Faces by the sign of the horizontal acceleration, flipped when it is negative. With zero
        /// acceleration it calls FlipAndRotate with no arguments.
        /// </summary>
        private void FlipByAcceleration()
        {
            if (HorizontalAcceleration != 0)
            {
                FlipAndRotate(HorizontalAcceleration < 0);
            }
            else
            {
                FlipAndRotate();
            }
        }

        /// <summary>
        /// Any change to a clip other than jump_down cancels a pending fall switch.
        /// </summary>
        private void OnAnimationChanged(DVAnimationDatum animation, DVAnimationDatum previousAnimation)
        {
            if (animation.Id != PlayerAnimation.jump_down.ToString())
            {
                CancelInvoke(nameof(FallAnimation));
            }
        }

        /// <summary>
        /// When jump_down ends, the fall clip is scheduled 0.1 seconds later.
        /// </summary>
        private void OnAnimationEnded(DVAnimationDatum animation)
        {
            if (animation.Id == PlayerAnimation.jump_down.ToString())
            {
                Invoke(nameof(FallAnimation), 0.1f);
            }
        }

        /// <summary>
        /// Switches only the animators still showing jump_down after the delay: legs through the
        /// no-weapon filter and the head through the weapon filter.
        /// </summary>
        private void FallAnimation()
        {
            if (PlayerAnimator.GetSkinLegsOrLegsBAnimation != null)
            {
                if (PlayerAnimator.GetSkinLegsOrLegsBAnimation.Id == PlayerAnimation.jump_down.ToString())
                {
                    PlayerAnimator.Play(PlayerAnimation.fall, NoWeaponHoldingAnimators);
                }
            }

            if (PlayerAnimator.SkinHeadAnimator.Animation != null)
            {
                if (PlayerAnimator.SkinHeadAnimator.Animation.Id == PlayerAnimation.jump_down.ToString())
                {
                    PlayerAnimator.Play(PlayerAnimation.fall, WeaponHoldingAnimators);
                }
            }
        }

        /// <summary>
        /// Complement of NoWeaponHoldingAnimators: every animator except legs and feet.
        /// </summary>
        public static bool WeaponHoldingAnimators(DVAnimator animator)
        {
            return animator.Id != "legs" && animator.Id != "feet";
        }

        public static bool NoWeaponHoldingAnimators(DVAnimator animator)
        {
            return animator.Id == "legs" || animator.Id == "feet";
        }
    }
}
