/*
 * Simulates one player unit's movement one sync frame at a time, and can save and restore that
 * movement state so a frame can be rolled back and played again. Move(snapshot, deltaTime) is the
 * entry point: it handles death, respawn and kills, then picks a movement mode from the tile the
 * unit was last found on (god, swim, horizontal climb, climb, unstuck, or fall/run/jump), runs
 * tile effects and passes the velocity to DVUnitController2D. Velocity, acceleration counters,
 * jump step and grounded/jump frames are the shared state that ToSnapshotResult captures and
 * RollbackToSnapshot restores. Partial snapshots skip stamina damage, ability use, the one-time
 * position override and weapon sync. Init must run before any Move.
 */
namespace Units {
    using Data;
    using VALVOLIX;
    using VALVOLIX.Data;
    using VALVOLIX.Stats;
    using VALVOLIX.Units;
    using Torvovik;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Tiles;
    using UnityEngine;
    using Weapons;

    public class PlayerNetworkController : MonoBehaviour {

        /// <summary>
        /// Static setup for a player object. On clients it also adds a kinematic Rigidbody2D, which
        /// Unity needs before a 2D collider gets trigger callbacks such as OnTriggerStay2D, while
        /// physics does not move the body.
        /// </summary>
        public static void InitCollider(GameObject gameObject) {
            BoxCollider2D boxCollider = gameObject.AddComponent<BoxCollider2D>();
            boxCollider.offset = new Vector2(0f, -0.08f);
            boxCollider.size = new Vector2(0.24f, 0.84f);

            if(Main.IsClient) {
                Rigidbody2D rb = gameObject.AddComponent<Rigidbody2D>();
                rb.isKinematic = true;
            }
        }

        protected DVUnitController2D Controller {
            get; private set;
        }
        protected UnitInput UnitInput {
            get; set;
        }
        public UnitMovementSnapshot Snapshot {
            get; private set;
        }
        protected UnitMovementSnapshot LastSnapshot {
            get; set;
        }

        private PlayerUnitNetwork playerUnitNetwork;
        /// <summary>
        /// Looked up on first use and cached. Unity's null check also treats a destroyed component
        /// as null, which triggers a fresh lookup.
        /// </summary>
        private PlayerUnitNetwork PlayerUnitNetwork {
            get {
                if(playerUnitNetwork == null) {
                    playerUnitNetwork = GetComponentInChildren<PlayerUnitNetwork>();
                }
                return playerUnitNetwork;
            }
        }
        private PlayerNetwork playerNetwork;
        public PlayerNetwork PlayerNetwork {
            get {
                if(playerNetwork == null) {
                    playerNetwork = GetComponent<PlayerNetwork>();
                }
                return playerNetwork;
            }
        }

        public ShootingWeaponNetwork Weapon {
            get; set;
        }

        private bool HoldingWeapon {
            get; set;
        }
        /// <summary>
        /// False when there is no weapon or the current movement mode cleared HoldingWeapon.
        /// Otherwise every registered condition must pass. An empty condition list counts as
        /// passing, because All returns true on an empty sequence.
        /// </summary>
        protected bool CanHoldWeapon {
            get {
                if(Weapon == null || !HoldingWeapon) {
                    return false;
                }
                return CanHoldWeaponConditions.All((condition) => {
                    return condition();
                });
            }
        }
        /// <summary>
        /// Extra checks for holding a weapon. Init adds "not stunned" and "not killed", and other
        /// code can append more.
        /// </summary>
        public readonly List<Func<bool>> CanHoldWeaponConditions = new List<Func<bool>>();

        protected DVStat GetStat(UnitStat stat) {
            return PlayerUnitNetwork.Get(stat);
        }

        private float Health {
            get {
                return GetStat(UnitStat.health).Current;
            }
        }
        /// <summary>
        /// Read from the stamina object's own health stat rather than through GetStat.
        /// </summary>
        private float Stamina {
            get {
                return PlayerUnitNetwork.Stamina.Health.Current;
            }
        }
        private float SprintSpeed {
            get {
                return GetStat(UnitStat.sprint_speed).Current * GetStat(UnitStat.sprint_speed_multiplier).Current;
            }
        }
        private float MovementSpeed {
            get {
                return GetStat(UnitStat.movement_speed).Current * GetStat(UnitStat.speed_multiplier).Current;
            }
        }
        private float GodSpeed {
            get {
                return GetStat(UnitStat.god_speed).Current * GetStat(UnitStat.speed_multiplier).Current;
            }
        }
        private float SwimSpeed {
            get {
                return GetStat(UnitStat.swim_speed).Current * GetStat(UnitStat.speed_multiplier).Current;
            }
        }
        private float ClimbSpeed {
            get {
                return GetStat(UnitStat.climb_speed).Current * GetStat(UnitStat.speed_multiplier).Current;
            }
        }
        private float ClimbHSpeed {
            get {
                return GetStat(UnitStat.climb_h_speed).Current * GetStat(UnitStat.speed_multiplier).Current;
            }
        }
        protected float JumpForce {
            get {
                return GetStat(UnitStat.jump_force).Current;
            }
        }
        protected bool Stunned {
            get {
                return GetStat(UnitStat.stunned).CurrentBool;
            }
        }
        private bool GodMode {
            get {
                return GetStat(UnitStat.god).CurrentBool;
            }
        }
        protected float DeltaTime {
            get; set;
        }
        /// <summary>
        /// Velocity change per frame, always negative. For example, with DeltaTime 0.05 it is -48 *
        /// 0.05 = -2.4.
        /// </summary>
        private float Gravity {
            get {
                return -2f*24f * DeltaTime;
            }
        }
        /// <summary>
        /// Gravity is negative, so subtracting it adds one gravity step on top of half the jump
        /// force. With JumpForce 10 and Gravity -2.4 this gives 5 + 2.4 = 7.4.
        /// </summary>
        private float InitialJumpForce {
            get {
                return (JumpForce / 2f) - Gravity;
            }
        }
        /// <summary>
        /// Fall adds Gravity before TryJump adds this value, so each held step nets an equal share
        /// of what is left of JumpForce. With JumpForce 10 and Gravity -2.4: (10 - 7.4) / 8 + 2.4 =
        /// 2.725, a net gain of 0.325 per step.
        /// </summary>
        private float JumpStepForce {
            get {
                return ((JumpForce) - InitialJumpForce) / JumpSteps - Gravity;
            }
        }
        public int JumpSteps {
            get {
                return 8;
            }
        }
        private int JumpStep {
            get; set;
        }

        private bool Jumped {
            get; set;
        }
        private int LastJumpSyncFrame {
            get; set;
        }
        private int LastGroundedSyncFrame {
            get; set;
        }
        /// <summary>
        /// Coyote window of six sync frames. If the unit was last grounded on frame 100, it still
        /// counts as grounded up to frame 106, but not on frame 107.
        /// </summary>
        private bool IsCoyoteGrounded {
            get {
                return Snapshot.SyncFrame - LastGroundedSyncFrame <= 6;
            }
        }
        /// <summary>
        /// The grounded frame must come after the last jump frame. This stops a unit that just
        /// jumped off the ground from using the coyote window for a second jump.
        /// </summary>
        private bool CanCoyoteJump {
            get {
                return IsCoyoteGrounded && !Jumped && LastGroundedSyncFrame > LastJumpSyncFrame;
            }
        }
        private bool CanJump {
            get {
                return Controller.IsGrounded || CanCoyoteJump;
            }
        }


        private int RightAccelerationStep {
            get; set;
        }
        private int LeftAccelerationStep {
            get; set;
        }
        private int UpAccelerationStep {
            get; set;
        }
        private int DownAccelerationStep {
            get; set;
        }
        /// <summary>
        /// Always between -1 and 1, because UpdateAcceleration clamps the counter difference to
        /// ±AccelerationSteps before dividing.
        /// </summary>
        protected float HorizontalAcceleration {
            get; private set;
        }
        private float VerticalAcceleration {
            get; set;
        }
        /// <summary>
        /// A field rather than a property, so its x and y can be assigned one at a time (a struct
        /// returned by a property cannot be changed in place). Units are per second, and ApplyMove
        /// multiplies by DeltaTime.
        /// </summary>
        protected Vector2 VelocityDelta;
        private const int AccelerationSteps = 30;

        protected DVTileWorld World {
            get; private set;
        }
        protected DVTile Tile {
            get; private set;
        }
        private int Row {
            get; set;
        }
        private int Column {
            get; set;
        }

        /// <summary>
        /// Added to vertical swim speed only while the tile above is also water or climbable. With
        /// no vertical input the unit rises at 1.25.
        /// </summary>
        private const float SwimmableBuoyancy = 1.25f;
        private float godModeSprintMultiplier;
        /// <summary>
        /// Counts moves applied outside god mode, so the out-of-world check runs on the first move
        /// and then on every 60th.
        /// </summary>
        private int movesApplied;
        protected ChanneledAction ChanneledInteract;
        private Vector2 channeledInteractPosition;

        public const int AFKThreshold = 60;
        protected int SpawnSyncFrame {
            get; private set;
        }
        public int RespawnSyncFrame {
            get; set;
        }
        /// <summary>
        /// Applied on the next full (not partial) snapshot in which the unit is alive, then
        /// cleared.
        /// </summary>
        public Vector2? SetPositionOnce {
            get; set;
        }
        /// <summary>
        /// Up to and including this sync frame, TryJump keeps adding jump force as if jump were
        /// held. Pressing Down resets it to 0.
        /// </summary>
        public int HoldJumpUntil {
            get; set;
        }

        /// <summary>
        /// Must run before Move, which relies on World, Controller and the two weapon conditions
        /// added here.
        /// </summary>
        public void Init(DVTileWorld world) {
            tag = "Player";
            World = world;

            InitController();

            CanHoldWeaponConditions.Add(() => { return !Stunned; });
            CanHoldWeaponConditions.Add(() => { return !PlayerUnitNetwork.IsKilled; });
        }
        private void InitController() {
            Controller = gameObject.AddComponent<DVUnitController2D>();
            Controller.Init(LayerMask.GetMask("Tile"), LayerMask.GetMask("PlatformTile"));
        }

        /// <summary>
        /// Restores the state a snapshot recorded, so that frames simulated after it can be
        /// replayed from this point.
        /// </summary>
        protected void RollbackToSnapshot(UnitMovementSnapshot snapshot) {
            Snapshot = snapshot;
            SetStateToSnapshotResult(snapshot.Result);
        }
        /// <summary>
        /// Restores the same fields that ToSnapshotResult writes. Any new movement state must be
        /// added to both, or rollback and replay will drift apart.
        /// </summary>
        private void SetStateToSnapshotResult(UnitMovementSnapshotResult snapshotResult) {
            transform.position = snapshotResult.Position;
            VelocityDelta = snapshotResult.Velocity;
            RightAccelerationStep = snapshotResult.RightAccelerationStep;
            LeftAccelerationStep = snapshotResult.LeftAccelerationStep;
            UpAccelerationStep = snapshotResult.UpAccelerationStep;
            DownAccelerationStep = snapshotResult.DownAccelerationStep;
            JumpStep = snapshotResult.JumpStep;
            Controller.IsGrounded = snapshotResult.IsGrounded;
            Controller.HitCeiling = snapshotResult.HitCeiling;
            Jumped = snapshotResult.Jumped;
            LastJumpSyncFrame = snapshotResult.LastJumpSyncFrame;
            LastGroundedSyncFrame = snapshotResult.LastGroundedSyncFrame;
        }
        /// <summary>
        /// The last jump and grounded frames become the current frame when the event happened this
        /// frame. Otherwise they carry over from the previous result, or are -1 when there is none.
        /// For example, a unit grounded on frame 50 and airborne on frame 51 records 50 on frame
        /// 51.
        /// </summary>
        protected UnitMovementSnapshotResult ToSnapshotResult(UnitMovementSnapshot lastSnapshot) {
            return new UnitMovementSnapshotResult(
                transform.position,
                VelocityDelta,
                RightAccelerationStep,
                LeftAccelerationStep,
                UpAccelerationStep,
                DownAccelerationStep,
                JumpStep,
                Controller.IsGrounded,
                Controller.HitCeiling,
                Jumped,
                Jumped ? Snapshot.SyncFrame : (lastSnapshot?.Result.LastJumpSyncFrame ?? -1),
                Controller.IsGrounded ? Snapshot.SyncFrame : (lastSnapshot?.Result.LastGroundedSyncFrame ?? -1)
            );
        }

        /// <summary>
        /// Only one branch runs per frame. A killed unit revives only on exactly RespawnSyncFrame.
        /// A unit at 0 health or less is killed this frame without moving. Any other unit moves. On
        /// full snapshots the weapon syncs in every branch, which expects Weapon to be set.
        /// </summary>
        protected void Move(UnitMovementSnapshot snapshot, float deltaTime) {
            Snapshot = snapshot;
            UnitInput = snapshot.UnitInput;
            DeltaTime = deltaTime;

            if(PlayerUnitNetwork.IsKilled) {
                if(RespawnSyncFrame == Snapshot.SyncFrame) {
                    SetSpawnSyncFrame();
                    PlayerUnitNetwork.SetSpawnPositionAndRevive();
                    // Rebuilds the movement state from the new spawn position only, so state from
                    // before death is not carried into the revived unit.
                    SetStateToSnapshotResult(new UnitMovementSnapshotResult(transform.position));
                }
            } else if(Health <= 0) {
                PlayerUnitNetwork.Kill();
            } else {
                if(SetPositionOnce != null && !Snapshot.PartialSnapshot) {
                    transform.position = (Vector2)SetPositionOnce;
                    SetPositionOnce = null;
                }
                Move();
            }

            if(!Snapshot.PartialSnapshot) {
                if(Weapon.StatObject.Datum != null) {
                    Weapon.Sync(Snapshot.SyncFrame, CanHoldWeapon, UnitInput.Attack, UnitInput.Reload, UnitInput.AimAngle);
                }
            }
        }

        /// <summary>
        /// Hook for recording the spawn frame. The base version copies RespawnSyncFrame.
        /// </summary>
        protected virtual void SetSpawnSyncFrame() {
            SpawnSyncFrame = RespawnSyncFrame;
        }

        /// <summary>
        /// Uses DVTileWorld.SyncRate as the time step for one frame.
        /// </summary>
        protected void Move(UnitMovementSnapshot snapshot) {
            Move(snapshot, DVTileWorld.SyncRate);
        }

        /// <summary>
        /// Acceleration is updated first because every mode reads it. Jumped is cleared for each
        /// frame. Tile here is the one found by UpdateTileEffect during the previous non-god move,
        /// before that move's position change was applied.
        /// </summary>
        private void Move() {
            UpdateAcceleration();
            Jumped = false;
            if(GodMode) {
                GodMove();
            } else {
                // Swim, Climb and ClimbH clear this flag again. ClimbH clears it only when it does
                // not fall back to FallRunJump.
                HoldingWeapon = true;

                if(Tile != null) {
                    if(Tile.Parameters.Swimmable) {
                        // Water takes priority over climbing. Climbing needs the unit not stunned,
                        // in the air or pressing Up, and not still rising through an active jump.
                        Swim();
                    } else if(Tile.Parameters.ClimbableH && !Stunned && (!Controller.IsGrounded || UnitInput.Up) && (JumpStep >= JumpSteps || VelocityDelta.y <= 0)) {
                        ClimbH();
                    } else if(Tile.Parameters.Climbable && !Stunned && (!Controller.IsGrounded || UnitInput.Up) && (JumpStep >= JumpSteps || VelocityDelta.y <= 0)) {
                        Climb();
                    } else if(IsInsideTileCollider(Tile)) {
                        if(Tile.IsCurrentlyCollidable && !Tile.Parameters.Platform) {
                            Unstuck();
                        } else {
                            FallRunJump();
                        }
                    } else {
                        FallRunJump();
                    }
                } else {
                    FallRunJump();
                }


                if(UnitInput.Ability && !Snapshot.PartialSnapshot) {
                    UseAbility(Snapshot.SyncFrame);
                }

                UpdateTileEffect(UnitInput.Interact, Snapshot.SyncFrame);
            }
            ApplyMove();
        }
        /// <summary>
        /// Runs the callback only for abilities whose TryActivate succeeds on this sync frame.
        /// </summary>
        public void UseAbility(int syncFrame, Action<PlayerUnitAbility> onAbility = null) {
            PlayerUnitNetwork.GetActiveAbilities((PlayerUnitAbility ability) => {
                if(ability.TryActivate(syncFrame)) {
                    if(onAbility != null) {
                        onAbility(ability);
                    }
                }
            });
        }
        /// <summary>
        /// Tile centers sit on integer coordinates, so rounding finds the tile under the unit's
        /// position. For example, x 3.4 gives column 3 and x 3.6 gives column 4. Mathf.RoundToInt
        /// rounds an exact .5 to the even number.
        /// </summary>
        private void UpdateRowColumn() {
            Vector2 position = transform.position;
            Row = Mathf.RoundToInt(position.y);
            Column = Mathf.RoundToInt(position.x);
            Tile = World.Get(Row, Column, World.MainLayer);
        }

        /// <summary>
        /// Each direction's counter grows only while that key is held without its opposite, and
        /// resets to 0 when the key is released. Holding both opposite keys freezes both counters,
        /// so the earlier direction keeps its lead.
        /// </summary>
        private void UpdateAcceleration() {
            if(UnitInput.Right) {
                if(!UnitInput.Left) {
                    RightAccelerationStep += FastAcceleration(RightAccelerationStep);
                }
            } else {
                RightAccelerationStep = 0;
            }

            if(UnitInput.Left) {
                if(!UnitInput.Right) {
                    LeftAccelerationStep += FastAcceleration(LeftAccelerationStep);
                }
            } else {
                LeftAccelerationStep = 0;
            }

            if(UnitInput.Up) {
                if(!UnitInput.Down) {
                    UpAccelerationStep += FastAcceleration(UpAccelerationStep);
                }
            } else {
                UpAccelerationStep = 0;
            }

            if(UnitInput.Down) {
                if(!UnitInput.Up) {
                    DownAccelerationStep += FastAcceleration(DownAccelerationStep);
                }
            } else {
                DownAccelerationStep = 0;
            }

            HorizontalAcceleration = Mathf.Clamp(RightAccelerationStep - LeftAccelerationStep, -AccelerationSteps, AccelerationSteps) / (float)AccelerationSteps;
            VerticalAcceleration = Mathf.Clamp(UpAccelerationStep - DownAccelerationStep, -AccelerationSteps, AccelerationSteps) / (float)AccelerationSteps;
        }
        /// <summary>
        /// Adds 20% of the remaining distance to 30, rounded up. From 0 the counter goes 6, 11, 15,
        /// 18, 21, 23, 25, 26, 27, 28, 29, 30, then stays at 30 because the increment becomes 0.
        /// Rounding up makes sure it reaches 30 and never passes it.
        /// </summary>
        private int FastAcceleration(int accelerationStep) {
            return Mathf.CeilToInt(((AccelerationSteps - accelerationStep) * 0.2f));
        }

        /// <summary>
        /// Returns a speed multiplier: SprintSpeed when sprint is held and the stamina is paid,
        /// otherwise 1. The cost scales with |acceleration|, so zero acceleration costs nothing and
        /// still returns SprintSpeed.
        /// </summary>
        private float Sprint(float staminaConsumption, float acceleration) {
            if(UnitInput.Sprint && ConsumeStamina(staminaConsumption * Mathf.Abs(acceleration))) {
                return SprintSpeed;
            }
            return 1f;
        }
        /// <summary>
        /// A value of zero or less always succeeds at no cost. The check compares stamina with the
        /// value times the damage multiplier. On a partial or missing snapshot the check still
        /// decides the result, but no stamina is removed.
        /// </summary>
        public bool ConsumeStamina(float value) {
            if(value > 0) {
                if(Stamina < value * PlayerUnitNetwork.StaminaDamageMultiplier.Current) {
                    return false;
                }
                if(Snapshot != null && !Snapshot.PartialSnapshot) {
                    PlayerUnitNetwork.ApplyDamage(new HealthTick {
                        Value = value,
                        Target = DVStatModifierTarget.stamina,
                        Element = DVStatModifierElement.hp_removal
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// Fall runs before TryJump, so a jump can replace the grounded reset of vertical velocity
        /// in the same frame.
        /// </summary>
        protected virtual void FallRunJump() {
            Fall();
            Run();
            TryJump();
        }

        private void ApplyGravity() {
            VelocityDelta.y += Gravity;
        }
        /// <summary>
        /// Gravity is applied even when grounded, so a grounded unit starts each frame with one
        /// gravity step of downward velocity. A ceiling hit keeps 20% of the vertical velocity.
        /// </summary>
        private void Fall() {
            if(Controller.IsGrounded) {
                VelocityDelta.y = 0f;
            } else if(Controller.HitCeiling) {
                VelocityDelta.y *= 0.2f;
            }
            ApplyGravity();
        }
        /// <summary>
        /// For example, MovementSpeed 5 at full right acceleration without sprinting gives 5 * 1 *
        /// 1 = 5. Sprinting costs 50 * DeltaTime * |acceleration| stamina each frame.
        /// </summary>
        private void Run() {
            VelocityDelta.x = MovementSpeed * HorizontalAcceleration * Sprint(50f * DeltaTime, HorizontalAcceleration);
        }

        /// <summary>
        /// There are three outcomes: start a jump from the ground or coyote window; keep adding
        /// step force while jump is held (or HoldJumpUntil is active) and the unit is rising, up to
        /// JumpSteps steps; or, in any other case, end the jump by setting JumpStep to its maximum.
        /// </summary>
        private void TryJump() {
            if(UnitInput.Down) {
                HoldJumpUntil = 0;
            }
            if(CanJump && Snapshot.SyncFrame > HoldJumpUntil) {
                if(UnitInput.Jump) {
                    Jump();
                    Jumped = true;
                }
            } else if((UnitInput.Jump || (Snapshot.SyncFrame <= HoldJumpUntil)) && VelocityDelta.y > 0f) {
                if(JumpStep >= JumpSteps) {
                    return;
                }
                VelocityDelta.y += JumpStepForce;
                JumpStep++;
            } else {
                JumpStep = JumpSteps;
            }
        }
        /// <summary>
        /// The argument sets how many hold steps are already used. Jump(JumpSteps / 2) leaves 4 of
        /// the 8 steps to add.
        /// </summary>
        public void Jump(int jumpStep = 0) {
            JumpStep = jumpStep;
            VelocityDelta.y = InitialJumpForce;
        }

        /// <summary>
        /// RoundToInt(y - 0.9) + 1 equals the row of the point 0.1 above the unit's position. For
        /// example, y 3.35 gives round(2.45) + 1 = 3, and y 3.45 gives round(2.55) + 1 = 4.
        /// </summary>
        protected virtual void Swim() {
            float sprint = Sprint(80f * DeltaTime, Mathf.Max(Mathf.Abs(HorizontalAcceleration), Mathf.Abs(VerticalAcceleration)));
            VelocityDelta.x = SwimSpeed * HorizontalAcceleration * sprint;

            DVTile topTile = World.Get(Mathf.RoundToInt(transform.position.y - 0.9f) + 1, Column, World.MainLayer);
            if(topTile != null && (topTile.Parameters.Swimmable || topTile.Parameters.Climbable)) {
                VelocityDelta.y = SwimSpeed * VerticalAcceleration * sprint + SwimmableBuoyancy;
            } else {
                // At the surface only downward input moves the unit. Pressing toward a ledge that
                // ExitVelocityY accepts adds an upward push of 8.
                VelocityDelta.y = (VerticalAcceleration < 0) ? SwimSpeed * VerticalAcceleration * sprint : 0f;
                if(ExitVelocityY((DVTile t) => { return !t.Parameters.Swimmable; })) {
                    VelocityDelta.y += 8f;
                }
            }
            HoldingWeapon = false;
        }
        /// <summary>
        /// Moving down raises only the vertical multiplier, by 1, or by 2 when sprinting.
        /// Horizontal speed is set before that. Without sprint this doubles the descent speed.
        /// </summary>
        protected virtual void Climb() {
            float sprint = Sprint(80f * DeltaTime, Mathf.Max(Mathf.Abs(HorizontalAcceleration), Mathf.Abs(VerticalAcceleration)));
            VelocityDelta.x = ClimbSpeed * HorizontalAcceleration * sprint;
            if(VerticalAcceleration < 0) {
                if(sprint > 1f) {
                    sprint += 1f;
                }
                sprint += 1f;
            }

            DVTile topTile = World.Get(Mathf.RoundToInt(transform.position.y - 0.9f) + 1, Column, World.MainLayer);
            if(topTile != null && (topTile.Parameters.Climbable || topTile.Parameters.Swimmable)) {
                VelocityDelta.y = ClimbSpeed * VerticalAcceleration * sprint;
            } else {
                VelocityDelta.y = (VerticalAcceleration < 0) ? ClimbSpeed * VerticalAcceleration * sprint : 0f;
                //for jumping trough platform tile over normal tile
                if(ExitVelocityY((DVTile t) => { return !t.Parameters.Climbable; })) {
                    VelocityDelta.y += 8f;
                    //for jumping from climbable to above tile when near to
                } else if(UnitInput.Jump && Mathf.Abs(VelocityDelta.y) < 0.01f && ConsumeStamina(50f)) {
                    Jump(JumpSteps / 2);
                }
            }
            HoldingWeapon = false;
        }
        /// <summary>
        /// The unit leaves this mode for normal movement when it is already moving in the direction
        /// of Down or Jump, or when it is more than 0.1 from the row's height. Near the row it
        /// hangs there with zero vertical velocity. A stamina-paid jump or a Down press still falls
        /// through to the horizontal speed and weapon lines below.
        /// </summary>
        protected virtual void ClimbH() {
            if((UnitInput.Down && VelocityDelta.y < 0) || (UnitInput.Jump && VelocityDelta.y > 0)) {
                FallRunJump();
                return;
            }
            if(Mathf.Abs(transform.position.y - Row) < 0.1f) {
                if(UnitInput.Down) {
                    FallRunJump();
                } else if(UnitInput.Jump && Mathf.Abs(VelocityDelta.y) < 0.01f) {
                    if(ConsumeStamina(50f)) {
                        Jump(JumpSteps / 2);
                    }
                } else {
                    VelocityDelta.y = 0;
                    Controller.MoveAbsolute(new Vector2(transform.position.x, Row));
                }

            } else {
                FallRunJump();
                return;
            }
            VelocityDelta.x = ClimbHSpeed * HorizontalAcceleration * Sprint(100f * DeltaTime, HorizontalAcceleration);
            HoldingWeapon = false;
        }
        /// <summary>
        /// While sprint is held the extra multiplier grows by DeltaTime / 10 per frame, that is 0.1
        /// per second of frames, up to 10. It resets to 1 when sprint is released. Sprint(0, 0)
        /// costs no stamina.
        /// </summary>
        protected virtual void GodMove() {
            if(ChanneledInteract != null && ChanneledInteract.Channeling) {
                ChanneledInteract.Cancel();
            }

            HoldingWeapon = false;
            float sprint = Sprint(0, 0);
            if(sprint == 1f) {
                godModeSprintMultiplier = 1f;
            } else {
                godModeSprintMultiplier += DeltaTime / 10;
                if(godModeSprintMultiplier > 10f) {
                    godModeSprintMultiplier = 10f;
                }
            }
            VelocityDelta.x = GodSpeed * HorizontalAcceleration * sprint * godModeSprintMultiplier;
            VelocityDelta.y = GodSpeed * VerticalAcceleration * sprint * godModeSprintMultiplier;
        }

        /// <summary>
        /// God mode keeps the unit inside the world bounds. Normal movement caps vertical speed at
        /// ±30, and a unit found outside the world is killed.
        /// </summary>
        private void ApplyMove() {
            if(GodMode) {
                Controller.ApplyMove(VelocityDelta * DeltaTime);
                KeepPlayerInsideWorld();
            } else {
                ClampVelocityDeltaY(30f);
                Controller.Move(VelocityDelta * DeltaTime, UnitInput.Down);

                if(movesApplied % 60 == 0 && IsPlayerOutsideWorld()) {
                    PlayerUnitNetwork.Kill(new HealthTick {
                        Source = "Out of World"
                    });
                }
                ++movesApplied;
            }
        }
        private void ClampVelocityDeltaY(float max) {
            if(VelocityDelta.y > max) {
                VelocityDelta.y = max;
            } else if(VelocityDelta.y < -max) {
                VelocityDelta.y = -max;
            }
        }
        /// <summary>
        /// Right and Top are exclusive edges. For example, with Left 0 and Right 100 the allowed x
        /// range is -0.5 to 99.5.
        /// </summary>
        private bool IsPlayerOutsideWorld() {
            Vector3 position = transform.position;
            return position.x < World.Left - 0.5f || position.x > (World.Right - 1) + 0.5f || position.y < World.Bottom - 0.5f || position.y > (World.Top - 1) + 0.5f;
        }
        private void KeepPlayerInsideWorld() {
            Transform trans = transform;
            if(trans.position.x < World.Left - 0.5f) {
                trans.position = new Vector2(World.Left - 0.5f, trans.position.y);
            } else if(trans.position.x > (World.Right - 1) + 0.5f) {
                trans.position = new Vector2((World.Right - 1) + 0.5f, trans.position.y);
            }
            if(trans.position.y < World.Bottom - 0.5f) {
                trans.position = new Vector2(trans.position.x, World.Bottom - 0.5f);
            } else if(trans.position.y > (World.Top - 1) + 0.5f) {
                trans.position = new Vector2(trans.position.x, (World.Top - 1) + 0.5f);
            }
        }

        /// <summary>
        /// Only applies while pressing up together with a sideways direction. It needs a solid tile
        /// beside the unit, the tile above to be free (topCondition true and not solid, or a
        /// platform), and the diagonal tile above toward the wall to be free. The right check uses
        /// the column at x + 0.3: x 5.1 gives column 5 and x 5.3 gives column 6. The left check
        /// mirrors this.
        /// </summary>
        private bool ExitVelocityY(Func<DVTile, bool> topCondition) {
            if(HorizontalAcceleration > 0 && VerticalAcceleration > 0) {
                DVTile rightTile = World.Get(Row, Mathf.RoundToInt(transform.position.x - 0.7f) + 1, World.MainLayer);
                if(rightTile != null && rightTile.IsCurrentlyCollidable) {
                    DVTile topTile = World.Get(Row + 1, Column, World.MainLayer);
                    if(topTile == null || ((topCondition(topTile) && !topTile.IsCurrentlyCollidable) || topTile.Parameters.Platform)) {
                        DVTile topRightTile = World.Get(Row + 1, Column + 1, World.MainLayer);
                        if(topRightTile == null || !topRightTile.IsCurrentlyCollidable || topRightTile.Parameters.Platform) {
                            return true;
                        }
                    }
                }
            } else if(HorizontalAcceleration < 0 && VerticalAcceleration > 0) {
                DVTile leftTile = World.Get(Row, Mathf.RoundToInt(transform.position.x + 0.7f) - 1, World.MainLayer);
                if(leftTile != null && leftTile.IsCurrentlyCollidable) {
                    DVTile topTile = World.Get(Row + 1, Column, World.MainLayer);
                    if(topTile == null || ((topCondition(topTile) && !topTile.IsCurrentlyCollidable) || topTile.Parameters.Platform)) {
                        DVTile topLeftTile = World.Get(Row + 1, Column - 1, World.MainLayer);
                        if(topLeftTile == null || !topLeftTile.IsCurrentlyCollidable || topLeftTile.Parameters.Platform) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Changes the velocity of the current frame before ApplyMove uses it.
        /// </summary>
        protected void AddVelocity(float x, float y) {
            VelocityDelta.x += x;
            VelocityDelta.y += y;
        }

        /// <summary>
        /// Tiles whose cell the unit is in, kept so OnEffectEnd fires once when the unit leaves
        /// that cell.
        /// </summary>
        private readonly List<DVTile> activeTileEffects = new List<DVTile>();

        /// <summary>
        /// Inside Move this runs before ApplyMove, so Row, Column and Tile reflect the position
        /// before this frame's movement. OnEffect fires on every call while the unit stays on the
        /// tile, not only when it enters.
        /// </summary>
        public void UpdateTileEffect(bool interact, int syncFrame) {
            UpdateRowColumn();
            DeactivateTileEffects(Tile);
            if(Tile != null) {
                ActivateTileEffect(interact, Tile, syncFrame);
            }
            DVTile insertableTile = World.Get(Row, Column, World.InsertableLayer);
            if(insertableTile != null) {
                ActivateTileEffect(interact, insertableTile, syncFrame);
            }

            if(ChanneledInteract != null) {
                ChanneledInteract.Update(syncFrame);
            }
        }
        /// <summary>
        /// Iterates backwards so that removing entries does not skip any. Null entries are skipped
        /// and never removed.
        /// </summary>
        private void DeactivateTileEffects(DVTile newTile) {
            for(int i = activeTileEffects.Count - 1; i >= 0; --i) {
                DVTile tile = activeTileEffects[i];
                if(tile == null) {
                    continue;
                }
                if(Row != tile.Row || Column != tile.Column) {
                    if(tile.Parameters.Effect != TileEffect.NONE) {
                        OnEffectEnd(tile, newTile);
                    }
                    activeTileEffects.Remove(tile);
                }
            }
        }
        /// <summary>
        /// The Contains check keeps each tile listed once, even though OnEffect runs every frame.
        /// </summary>
        private void ActivateTileEffect(bool interact, DVTile tile, int syncFrame) {
            if(tile.Parameters.Effect != TileEffect.NONE) {
                OnEffect(tile, interact, syncFrame);
            }
            if(!activeTileEffects.Contains(tile)) {
                activeTileEffects.Add(tile);
            }
        }

        /// <summary>
        /// Unity calls this each physics step while another collider overlaps. God mode ignores
        /// tile objects.
        /// </summary>
        private void OnTriggerStay2D(Collider2D collider) {
            if(GodMode) {
                return;
            }
            DVTileUnit tileUnit = collider.GetComponent<DVTileUnit>();
            if(tileUnit != null) {
                OnTriggerTileObject(tileUnit);
            }
        }
        protected virtual void OnTriggerTileObject(DVTileUnit tileUnit) {
        }

        /// <summary>
        /// The channel breaks once the unit moves at least SkinSize away from where the channel
        /// started.
        /// </summary>
        protected virtual void CreateChanneledInteract() {
            ChanneledInteract = new ChanneledAction();
            ChanneledInteract.ChannelBreakConditions.Add(() => {
                return Vector2.Distance(transform.position, channeledInteractPosition) >= DVUnitController2D.SkinSize;
            });
        }
        /// <summary>
        /// A new channel starts only after the previous one's end frame, and returns true when it
        /// does. A duration of 0 ms means 0.2 s. The cast truncates: with DeltaTime 0.25, 1000 ms
        /// gives 4 frames, while the 0.2 s default gives 0.
        /// </summary>
        protected virtual bool ChannelInteract(DVTile tile, int syncFrame, ChannelCompletedHandler channelCompletedHandler) {
            if(ChanneledInteract == null) {
                CreateChanneledInteract();
            }

            if(syncFrame > ChanneledInteract.EndSyncFrame) {
                float channelInSec = (tile.Parameters.InteractChannelDurationMS != 0) ? tile.Parameters.InteractChannelDurationMS / 1000f : 0.2f;
                ChanneledInteract.Init(syncFrame, (int)(channelInSec / DeltaTime));
                ChanneledInteract.ChannelCompleted = channelCompletedHandler;
                channeledInteractPosition = transform.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Effects not listed here do nothing in the base version. WEAPON_UNEQUIP is applied again
        /// on every frame spent on the tile.
        /// </summary>
        protected virtual void OnEffect(DVTile tile, bool interact, int syncFrame) {
            if(tile.Parameters.Effect == TileEffect.WEAPON_UNEQUIP) {
                Weapon.Init(null, syncFrame);
            } else if(tile.Parameters.Effect == TileEffect.POWERUP) {
                OnEffectPowerup(tile, syncFrame);
            } else if(tile.Parameters.Effect == TileEffect.WEAPON) {
                OnEffectWeapon(tile, syncFrame);
            } else if(tile.Parameters.Effect == TileEffect.COIN) {
                OnEffectCoin(tile, syncFrame);
            } else if(tile.Parameters.Effect == TileEffect.EXPERIENCE) {
                OnEffectExperience(tile, syncFrame);
            }
        }
        /// <summary>
        /// Returns true only when this call marked the tile as picked, so overrides can act once
        /// per pickup.
        /// </summary>
        protected virtual bool OnEffectPowerup(DVTile tile, int syncFrame) {
            if(tile.SetPicked(true)) {
                World.Dirty.SetDirty(tile, false, false);
                return true;
            }
            return false;
        }

        protected virtual bool OnEffectWeapon(DVTile tile, int syncFrame) {
            if(tile.SetPicked(true)) {
                World.Dirty.SetDirty(tile, false, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike powerups and weapons, which are only marked and set dirty, coins and experience
        /// are removed from their layer.
        /// </summary>
        protected virtual bool OnEffectCoin(DVTile tile, int syncFrame) {
            if(tile.SetPicked(true)) {
                World.Remove(tile.Row, tile.Column, World.GetLayer(tile.Layer));
                return true;
            }
            return false;
        }
        protected virtual bool OnEffectExperience(DVTile tile, int syncFrame) {
            if(tile.SetPicked(true)) {
                World.Remove(tile.Row, tile.Column, World.GetLayer(tile.Layer));
                return true;
            }
            return false;
        }

        protected virtual void OnEffectInteracted(DVTile tile, bool triggered) {
        }
        protected virtual void OnEffectEnd(DVTile tile, DVTile newTile) {
        }

        /// <summary>
        /// Bounds shrink by SkinSize in total, which is half on each side, so merely touching the
        /// tile does not count as being inside it.
        /// </summary>
        private bool IsInsideTileCollider(DVTile tile) {
            Bounds tileBounds = new Bounds(
                tile.Position.AsVector2 + tile.Parameters.GetColliderOffset(),
                tile.Parameters.GetColliderSize() - new Vector2(DVUnitController2D.SkinSize, DVUnitController2D.SkinSize)
                );
            return tileBounds.Intersects(Controller.BoxCollider2D.bounds);
        }
        private const int MaxUnstuck = 10;
        /// <summary>
        /// Searches ever larger squares around the tile for free, valid positions, and picks the
        /// one nearest the unit while skipping the stuck tile's own position. For example, a free
        /// tile two cells away is found with range 2, after one empty 3x3 search. It moves the unit
        /// to that tile's center, then calls Controller.MoveAbsolute with the old position. If
        /// nothing is found within range 10, the unit is killed.
        /// </summary>
        private void Unstuck() {
            int range = 1;
            int count = 0;
            while(count == 0) {
                List<DVTilePosition> positions = World.GetRectAsPositionsFromLayer(Tile.Row - range, Tile.Column - range, Tile.Row + range, Tile.Column + range, World.MainLayer,
                    (tPos) => {
                        DVTile tile = World.Get(tPos);
                        return (tile == null || !tile.IsCurrentlyCollidable || tile.Parameters.Platform) && World.IsValidPosition(tPos);
                    });
                count = positions.Count;
                if(count != 0) {
                    DVTilePosition position = positions[0];
                    foreach(DVTilePosition p in positions) {
                        if(Tile.Position != p && Vector2.Distance(position.AsVector2, transform.position) > Vector2.Distance(p.AsVector2, transform.position)) {
                            position = p;
                        }
                    }
                    Vector3 oldPosition = transform.position;
                    transform.position = new Vector2(position.Column, position.Row);
                    Controller.MoveAbsolute(oldPosition);

                    DVConsole.Log($"[{nameof(PlayerNetworkController)}] Unstuck ({range})");
                } else {
                    ++range;
                }
                //no position find
                if(range > MaxUnstuck) {
                    DVConsole.LogWarning("[PlayerNetworkController] Could not auto unstuck, max range reached -> Killing Player");
                    PlayerUnitNetwork.Kill(new HealthTick { Source = "Unstuck" });
                    return;
                }
            }
        }
    }
}
