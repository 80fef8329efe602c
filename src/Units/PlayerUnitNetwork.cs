/*
 * Drives a networked player's unit. Init builds the base stats from class 0 and the player's
 * movement data, then creates the shield and stamina through the base Init. It then points every
 * stat holder's target resolver at OnDVStatModifierGetTarget, so modifiers land on the body,
 * shield, stamina or weapon. Each frame Update feeds regeneration into ApplyHeal, while the
 * ApplyHealth override stamps damage times so out-of-combat regen has to wait. SetClass swaps
 * stats and abilities; Kill resets the weapon and calls Spawn, whose subclass decides when Revive
 * runs, and Revive reactivates passive abilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Tiles;
using UnityEngine;
using Weapons;

namespace Units {
	public class PlayerUnitNetwork : Unit {
		private ShootingWeaponNetwork shootingWeaponNetwork;

		/// <summary>
		/// Time.time of the last negative ApplyHealth on the body or shield; out-of-combat regen
		/// for both waits HealthRegenOutOfCombatThreshold seconds after it.
		/// </summary>
		private float lastDamagedTime;
		private const float HealthRegenOutOfCombatThreshold = 5f;
		
		/// <summary>
		/// Same stamp for stamina damage only, checked against the shorter two-second threshold.
		/// </summary>
		private float lastDamagedStaminaTime;
		private const float StaminaRegenOutOfCombatThreshold = 2f;

		public PlayerNetworkController PlayerNetworkController { get; private set; }

		public PlayerClassDatum ClassDatum { get; private set; }

		protected List<PlayerUnitAbility> Abilities { get; } = new List<PlayerUnitAbility>();

		/// <summary>
		/// Set in Init; returns a random cached spawn tile of the world, or null when the world has
		/// none.
		/// </summary>
		private Func<DVTile> DefaultSpawnPosition { get; set; }
		/// <summary>
		/// Preferred respawn tile; ignored when null or when it no longer exists in the world.
		/// </summary>
		public DVTile SpawnPosition { get; set; }

		/// <summary>
		/// Searches children, inactive ones included, on first use and keeps the result; it can be
		/// null when there is no weapon child.
		/// </summary>
		private ShootingWeaponNetwork ShootingWeaponNetwork => this.shootingWeaponNetwork ??= GetComponentInChildren<ShootingWeaponNetwork>(true);

		public void Init(PlayerNetworkController playerNetworkController, PlayerDatum playerDatum, DVTileWorld world) {

			PlayerNetworkController = playerNetworkController;
			
			// Starting health and shield always come from class id 0; SetClass later replaces
			// them.
			var playerClass = PlayerDatum.GetClass(c => c.Id == 0);
			InitHealth(playerClass.Health, 0.01f, 0f, 0f);

			StatHolder.Add(new DVStat {
				Id = UnitStat.movement_speed.ToString(),
				BaseValue = playerDatum.MovementSpeed
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.swim_speed.ToString(),
				BaseValue = playerDatum.SwimSpeed
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.climb_speed.ToString(),
				BaseValue = playerDatum.ClimbSpeed
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.climb_h_speed.ToString(),
				BaseValue = playerDatum.ClimbHSpeed
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.jump_force.ToString(),
				BaseValue = playerDatum.JumpForce
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.god_speed.ToString(),
				BaseValue = playerDatum.GodSpeed
			});
			
			// Creates the shield and stamina children, so the resolver assignments below must come
			// after this call.
			Init(playerClass.Shield);
			
			StatHolder.GetTarget = OnDVStatModifierGetTarget;
			Shield.StatHolder.GetTarget = OnDVStatModifierGetTarget;
			Stamina.StatHolder.GetTarget = OnDVStatModifierGetTarget;
			
			DefaultSpawnPosition = () => {
				var spawnTiles = world.Cache.GetOrCreate(DVTileCacheId.Spawn);
				return spawnTiles.Count > 0 ? spawnTiles[UnityEngine.Random.Range(0, spawnTiles.Count)] : null;
			};
		}

		protected override void Update() {
			base.Update();
			
			RegenUpdate(Time.deltaTime);
		}

		/// <summary>
		/// Each call turns a per-second percentage of the maximum into this frame's amount, e.g.
		/// 0.25 × 100 max × 0.02 s = 0.5; out-of-combat rates are added on top once the matching
		/// damage stamp is old enough.
		/// </summary>
		private void RegenUpdate(float deltaTime) {
			//Shield
			ApplyRegen(DVStatModifierTarget.shield, Shield.HealthRegenPercentage.Current * Shield.MaxHealth.Current * deltaTime);
			//Self
			ApplyRegen(DVStatModifierTarget.self, HealthRegenPercentage.Current * MaxHealth.Current * deltaTime);
			//Stamina
			ApplyRegen(DVStatModifierTarget.stamina, Stamina.HealthRegenPercentage.Current * Stamina.MaxHealth.Current * deltaTime);

			//Out of combat
			if (Time.time - lastDamagedTime > HealthRegenOutOfCombatThreshold) {
				//Shield
				ApplyRegen(DVStatModifierTarget.shield, Shield.HealthRegenOutOfCombatPercentage.Current * Shield.MaxHealth.Current * deltaTime);
				//Self
				ApplyRegen(DVStatModifierTarget.self, HealthRegenOutOfCombatPercentage.Current * MaxHealth.Current * deltaTime);
			}

			// Stamina has its own timer, so body or shield damage does not pause stamina regen.
			if (Time.time - lastDamagedStaminaTime > StaminaRegenOutOfCombatThreshold) {
				//Stamina
				ApplyRegen(DVStatModifierTarget.stamina, Stamina.HealthRegenOutOfCombatPercentage.Current * Stamina.MaxHealth.Current * deltaTime);
			}
		}

		private void ApplyRegen(DVStatModifierTarget modifierTarget, float value) {
			
			// Zero or negative rates are skipped here so ApplyHeal is not asked to log a
			// non-positive heal every frame.
			if (value <= 0) return;

			ApplyHeal(new HealthTick {
				Target = modifierTarget,
				Value = value,
			});
		}

		/// <summary>
		/// Runs the base change first, then stamps the damage time for negative values only,
		/// keeping stamina damage apart from body and shield damage.
		/// </summary>
		protected override void ApplyHealth(DVStatHolder statHolder, float value) {
			
			base.ApplyHealth(statHolder, value);

			//Damage reg threshold
			if (value < 0) {
				if (statHolder != Stamina.StatHolder)
					lastDamagedTime = Time.time;
				else
					lastDamagedStaminaTime = Time.time;
			}
		}

		/// <summary>
		/// In a non-shooter world any class other than id 0 is refused: the current class abilities
		/// are still stripped and false is returned. Otherwise health, shield and speed base values
		/// take the class values, the ability list is rebuilt from AbilityData and every passive
		/// ability is activated.
		/// </summary>
		public virtual bool SetClass(PlayerClassDatum playerClassDatum, WorldDatum worldDatum) {

			if (playerClassDatum.Id != 0 && !worldDatum.IsShooter) {
				RemoveClassAbilities();
				return false;
			}

			RemoveClassAbilities();
			ClassDatum = playerClassDatum;
			
			//Setup Class stats
			StatHolder.Get(UnitStat.max_health.ToString()).BaseValue = playerClassDatum.Health;
			Shield.StatHolder.Get(UnitStat.max_health.ToString()).BaseValue = playerClassDatum.Shield;
			// Health is set to the class maximum as well, so changing class refills both body and
			// shield.
			StatHolder.Get(UnitStat.health.ToString()).BaseValue = playerClassDatum.Health;
			Shield.StatHolder.Get(UnitStat.health.ToString()).BaseValue = playerClassDatum.Shield;
			StatHolder.Get(UnitStat.speed_multiplier.ToString()).BaseValue = playerClassDatum.SpeedMultiplier;
			StatHolder.Get(UnitStat.sprint_speed_multiplier.ToString()).BaseValue = playerClassDatum.SprintSpeedMultiplier;

			//Abilities
			Abilities.Clear();
			foreach (var abilityId in playerClassDatum.Abilities) {
				var abilityDatum = AbilityData.Get(a => a.Id == abilityId);
				Abilities.Add(new PlayerUnitAbility(abilityDatum, this));
			}

			GetPassiveAbilities(ability => {
				ability.Activate();
			});

			return true;
		}

		/// <summary>
		/// Deactivates every trigger of each ability of the current class; does nothing before any
		/// class has been set.
		/// </summary>
		private void RemoveClassAbilities() {
			
			if (ClassDatum == null) return;

			foreach (var abilityId in ClassDatum.Abilities) {
				
				var abilityDatum = AbilityData.Get(a => a.Id == abilityId);
				
				foreach (var triggerDatum in abilityDatum.Triggers) {
					PlayerUnitAbility.Deactivate(this, triggerDatum);
				}
			}
			
			Abilities.Clear();
		}

		/// <summary>
		/// Calls the callback for each ability whose datum kind is active, in list order.
		/// </summary>
		public void GetActiveAbilities(Action<PlayerUnitAbility> onActivate) {
			foreach (var playerUnitAbility in Abilities.Where(playerUnitAbility => playerUnitAbility.AbilityDatum.Kind == AbilityKind.active)) {
				onActivate(playerUnitAbility);
			}
		}

		public void GetPassiveAbilities(Action<PlayerUnitAbility> onActivate) {
			foreach (var playerUnitAbility in Abilities.Where(playerUnitAbility => playerUnitAbility.AbilityDatum.Kind == AbilityKind.passive)) {
				onActivate(playerUnitAbility);
			}
		}

		/// <summary>
		/// Resolves which stat holder a modifier target means; self, enemies and player all map to
		/// the body's own holder.
		/// </summary>
		private DVStatHolder OnDVStatModifierGetTarget(DVStatModifierTarget target) {
			switch (target) {
				
				case DVStatModifierTarget.self:
				case DVStatModifierTarget.enemies:
				case DVStatModifierTarget.player:
					return StatHolder;
					
				case DVStatModifierTarget.shield:
					return Shield.StatHolder;
					
				case DVStatModifierTarget.stamina:
					return Stamina.StatHolder;
				
				case DVStatModifierTarget.weapon:
					// Null when there is no weapon child, because a missing Unity object converts
					// to false.
					return ShootingWeaponNetwork ? ShootingWeaponNetwork.StatObject.StatHolder : null;
					
				default:
					DVConsole.LogError($"[{nameof(PlayerUnitNetwork)}] Invalid Target: {target}");
					return null;
			}
		}

		public virtual void Spawn() { }

		public void SpawnInstant() {
			SetSpawnPositionAndRevive();
		}

		public void SetSpawnPositionAndRevive() {
			// Falls back to a random spawn tile and, if there is none, to the world centre at
			// HalfColumns, HalfRows.
			var position = SpawnPosition != null && SpawnPosition.ExistsInWorld ? SpawnPosition : DefaultSpawnPosition();
			PlayerNetworkController.transform.position = new Vector2(position?.Column ?? DVTileWorld.HalfColumns, position?.Row ?? DVTileWorld.HalfRows);
			if (position == null) DVConsole.Log($"[Player] No Spawn position found, spawning at {(Vector2)PlayerNetworkController.transform.position}");
			
			// Revive runs half a second later through Unity's Invoke, after the controller has
			// been moved.
			Invoke(nameof(Revive), 0.5f);
		}

		public void Kill(HealthTick tick) {
			// Stored before Kill so LastHealthTick holds the killing tick even though no
			// ApplyDamage ran.
			LastHealthTick = tick;
			Kill();
		}

		public override bool Kill() {
			if (!base.Kill()) return false;

			// A player who died holding a weapon falls back to weapon 0.
			if (ShootingWeaponNetwork.StatObject.Datum != null) ShootingWeaponNetwork.Init(WeaponData.Get(0), 0);

			// Spawn is empty here; subclasses decide when Revive happens.
			Spawn();

			return true;
		}

		public override bool Revive() {
			if (!base.Revive()) return false;
			
			// Kill removed all stat effects, so passive abilities have to be activated again on
			// each revive.
			GetPassiveAbilities(ability => {
				ability.Activate();
			});

			return true;
		}
	}
}
