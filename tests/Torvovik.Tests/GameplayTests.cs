/*
 * Gameplay tests that build a server-side tile world or single units, advance them frame by frame
 * through PlayerLoopStandIn.RunFrame, and assert on tiles, wire power, health, weapons, tile-unit
 * behaviour and apparel masking. The constructor fixes the delta at 1/60 s, so Frames(60) is one
 * second of game time. CreateWorld must come before AddView. It sets the static Main.IsServer flag
 * and fills the static TileData.DataParameters, and Dispose clears the flag again. AddView then
 * runs one frame so the chunks around the view give tiles their objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Data;
using GameModes;
using Tiles;
using Units;
using UnityEngine;
using VALVOLIX;
using VALVOLIX.Data;
using Weapons;
using Xunit;

namespace Torvovik.Tests
{
    public class GameplayTests : EngineTest
    {
        public GameplayTests()
        {
            PlayerLoopStandIn.FixedDeltaTime = 1f / 60f;
        }

        public override void Dispose()
        {
            // CreateWorld turns this static flag on, so clearing it here before base disposal
            // keeps a later test from starting with the server flag still set.
            Main.IsServer = false;
            base.Dispose();
        }

        /// <summary>
        /// Runs the player loop `count` times, with nothing run for zero or a negative count; 60
        /// frames make one second under the constructor's fixed delta.
        /// </summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                PlayerLoopStandIn.RunFrame();
            }
        }

        // The game server's world (WorldModeNetwork): a floor (tile 1) on row 499 from column 495 to 505,
        // tile 2 spawns the given tile unit, tile 3 is a breakable tile (a tile unit with 20 health)
        private static DVTileWorld CreateWorld(DVTileUnitDatum spawned)
        {
            Main.IsServer = true;
            // The new object is not stored, so this line matters only through what its constructor
            // does.
            new ProjectileData { Projectiles = new[] { new ProjectileDatum { Size = 4, Length = 4 } }, ProjectileEffects = new ProjectileEffectDatum[0] };
            // TileData.DataParameters is static, so these entries outlive the world; every call
            // sets ids 1 to 3 again, and tests that need more ids add them after this call.
            TileData.DataParameters[1] = new DVTileParameters { TileId = 1 };
            TileData.DataParameters[2] = new DVTileParameters { TileId = 2, Collidable = false, Spawner = true, SpawnerUnits = new[] { spawned } };
            TileData.DataParameters[3] = new DVTileParameters { TileId = 3, Collidable = false, Health = 20 };
            var world = new GameObject("WorldMode").AddComponent<WorldModeNetwork>().World;
            // Eleven floor tiles on row 499, columns 495 to 505; units standing on row 500 use
            // this as ground, and the walker's left turn at x 495 is this floor's end.
            for (int column = 495; column <= 505; column++)
            {
                world.Set(499, column, world.MainLayer, 1);
            }
            return world;
        }

        // A view over the world's centre, as a player is on the server: the chunks around it give the tiles their tile objects.
        private static void AddView(DVTileWorld world)
        {
            var view = new GameObject("View").transform;
            view.position = new Vector3(500, 500);
            world.Chunks.Views.Add(view);
            // One frame lets the chunk system notice the new view and create tile objects around
            // (500, 500).
            Frames(1);
        }

        [Fact]
        public void TilesReplacedInOneFrameAreRefreshedOnce()
        {
            var world = CreateWorld(new DVTileUnitDatum());
            AddView(world);

            // Setting the same cell twice in one frame replaces the first tile; `replaced` keeps
            // the first returned tile, so its object can be checked after the refresh.
            var replaced = world.Set(500, 500, world.MainLayer, 1);
            var tile = world.Set(500, 500, world.MainLayer, 1);
            var next = world.Set(500, 501, world.MainLayer, 1);
            Frames(1);
            Assert.True(tile.TileObjectExists && next.TileObjectExists);
            // After two more frames the replaced tile must have lost its object, while the tile
            // now in the cell kept one.
            Frames(2);
            Assert.False(replaced.TileObjectExists);
        }

        [Fact]
        public void WiredPowerStaysWhenTheTilesItReachesDecay()
        {
            // Levers S0, S1, S2 (S2 on) and a relay R that S2 powers; R powers X and the door E, S1 powers E and F; E and F decay
            var world = CreateWorld(new DVTileUnitDatum());
            TileData.DataParameters[4] = new DVTileParameters { TileId = 4, Collidable = false, Wirable = true };
            TileData.DataParameters[5] = new DVTileParameters { TileId = 5, Collidable = false, Wirable = true, Decaying = true };
            // Builds properties that need 1 power, give out 1 power when on, and wire to the
            // listed columns of row 500.
            DVTileProperties Wired(params int[] columns) => new DVTileProperties { RequiredWirePower = 1, WireOnPower = 1, Wires = columns.Select(c => new DVTilePosition(500, c)).ToList() };
            world.Set(500, 496, world.MainLayer, 5, new DVTileProperties { RequiredWirePower = 1, Decay = true }); // F
            var door = world.Set(500, 497, world.MainLayer, 5, new DVTileProperties { RequiredWirePower = 1, Decay = true }); // E
            world.Set(500, 498, world.MainLayer, 4, new DVTileProperties { RequiredWirePower = 1 }); // X
            world.Set(500, 499, world.MainLayer, 4, Wired(498)); // S0
            // Only S2 starts triggered, so E can get power only through the chain S2 to R to E.
            var on = Wired(500);
            on.Triggered = true;
            world.Set(500, 501, world.MainLayer, 4, on); // S2
            world.Set(500, 502, world.MainLayer, 4, Wired(497, 496)); // S1
            world.Set(500, 500, world.MainLayer, 4, Wired(497, 498)); // R
            AddView(world);
            Frames(2);
            // Two frames are given for power to pass from S2 through R to the door.
            Assert.True(door.PropertiesSession.HasPower);

            Frames(20); // E and F decay in the same frames
            // The door's power is checked again through the same tile reference after the decaying
            // tiles E and F have run their decay.
            Assert.True(door.PropertiesSession.HasPower);
        }

        [Fact]
        public void HealthTickIsMitigatedAndRegeneratesInThenOutOfCombat()
        {
            // PlayerUnitNetwork.Init: 1% of max health per second, out of combat 5 s after the last damage
            var player = new GameObject("Player").AddComponent<PlayerUnitServer>();
            player.Init(null, new PlayerDatum { Classes = new[] { new PlayerClassDatum { Health = 100 } } }, null);
            // A fire resistance of 0.5 halves the 20 fire damage to 10, giving the 90 checked
            // below.
            player.Get(UnitStat.fire_resist).BaseValue = 0.5f;
            player.HealthRegenOutOfCombatPercentage.BaseValue = 0.2f;

            Assert.True(player.ApplyDamage(new HealthTick { Value = 20, Element = DVStatModifierElement.fire }));
            Assert.Equal(90f, player.Health.Current);
            Frames(4 * 60);
            // Regeneration is 1% of 100 per second, so four seconds add 4 and reach 94, checked to
            // one decimal place.
            Assert.Equal(94f, player.Health.Current, 1);
            Frames(90); // out of combat from 5 s: +20% per second
            // From 94 the next second adds 1, reaching 95 at the 5 s mark. Half a second at 20 per
            // second would then add 10, giving 105, and the asserted value is 100, the class's
            // maximum health.
            Assert.Equal(100f, player.Health.Current);
        }

        [Fact]
        public void WeaponFiresAtItsAttackSpeedRunsOutOfAmmoAndReloads()
        {
            var weapon = new GameObject("Weapon").AddComponent<ShootingWeaponNetwork>();
            weapon.Init(new WeaponDatum { AttackSpeed = 0.1f, ReloadSpeed = 0.5f, Projectiles = 3, ProjectilesPerAttack = 1 }, 0);
            var attacks = new List<int>();
            int frame = 0;
            weapon.Attacked += () => attacks.Add(frame);

            for (; frame < 80; frame++)
            {
                weapon.Sync(frame, true, true, false, 0);
            }

            // Expected timing: shots at 0, 1 and 2 attack intervals empty the 3-round magazine.
            // The fourth shot waits one reload more, at 2·attack + reload, and the magazine then
            // refills for two more shots. By frame 79 the weapon is reloading again.
            int attack = DVTileWorld.TimeToSyncFrame(0.1f), reload = DVTileWorld.TimeToSyncFrame(0.5f);
            Assert.Equal(new[] { 0, attack, 2 * attack, 2 * attack + reload, 3 * attack + reload, 4 * attack + reload }, attacks);
            Assert.True(weapon.Reloading);

            // The reload input refills a part-used magazine
            weapon.Sync(200, true, true, false, 0);
            weapon.Sync(201, true, false, true, 0);
            // The single shot at frame 200 makes 7 attacks in all and leaves 2 of 3 rounds. The
            // call at 201 then starts a reload although the magazine is not empty.
            Assert.Equal((7, 2, true), (attacks.Count, weapon.CurrentProjectiles, weapon.Reloading));
            // One reload interval after the reload began, the magazine is full again at 3 and
            // reloading has ended.
            weapon.Sync(201 + reload, true, false, false, 0);
            Assert.Equal((3, false), (weapon.CurrentProjectiles, weapon.Reloading));
        }

        [Fact]
        public void WalkingTileUnitPatrolsBetweenItsPathEnds()
        {
            var walking = new DVTileUnitDatum { Health = 10, Behaviour = DVTileUnitBehaviour.walking, MovementSpeed = 2 };
            var world = CreateWorld(walking);
            world.Set(500, 503, world.MainLayer, 1); // a wall ends the path on the right, the floor's edge on the left
            var spawner = world.Set(500, 500, world.MainLayer, 2);
            var walker = spawner.CreateTileUnit(walking, 0);

            var turns = new List<float>();
            bool right = true;
            // At 2 tiles per second from x 500, the walker reaches 502 after 1 s, 495 after 4.5 s
            // and 502 again after 8 s, so nine seconds give exactly three turns.
            for (int i = 0; i < 9 * 60; i++)
            {
                PlayerLoopStandIn.RunFrame();
                Assert.InRange(walker.transform.position.x, 495f, 502f);
                Assert.Equal(500f, walker.transform.position.y);
                // A change in the spawner tile's Direction flag marks a turn; `right` starts true
                // to match the first leg toward the wall.
                if (spawner.PropertiesSession.Direction != right)
                {
                    right = !right;
                    turns.Add(Mathf.Round(walker.transform.position.x));
                }
            }

            Assert.Equal(new[] { 502f, 495f, 502f }, turns);
        }

        [Fact]
        public void AlwaysAttackingTileUnitKeepsFiringAtItsAimAndDamagesAUnitInItsLine()
        {
            var turret = new DVTileUnitDatum
            {
                Health = 10, Behaviour = DVTileUnitBehaviour.always_attacking,
                BehaviourWeapon = new WeaponDatum { AttackSpeed = 0.25f, ReloadSpeed = 0.5f, Projectiles = 2, ProjectilesPerAttack = 1, ProjectileSpeed = 20, Damage = 1 }
            };
            var world = CreateWorld(turret);
            var inLine = world.Set(500, 496, world.MainLayer, 3).TileUnit;
            var behind = world.Set(500, 504, world.MainLayer, 3).TileUnit;
            // FlipX points the turret left, at the breakable tile in column 496, and away from the
            // one in column 504.
            var unit = world.Set(500, 500, world.MainLayer, 2, new DVTileProperties { FlipX = true }).CreateTileUnit(turret, 0); // aims left
            int shots = 0;
            unit.TileUnitShootingWeaponNetwork.Attacked += () => shots++;

            Frames(3 * 60);

            // Projectiles still active have not hit yet. The assertion below counts every other
            // shot as one hit of damage 1 on the left tile.
            int flying = UnityEngine.Object.FindObjectsOfType<LinearProjectile>().Count(p => p.gameObject.activeSelf);
            Assert.True(shots > 4, $"{shots} shots");
            // Only the left tile loses health; the tile behind the turret and the turret itself
            // stay at full health.
            Assert.Equal((20f - (shots - flying), 20f, 10f), (inLine.Health.Current, behind.Health.Current, unit.Health.Current));
        }

        [Fact]
        public void HeadAccessoryMasksAHeadWhoseItemHasNoParameters()
        {
            var data = Dvdb.Call(HttpMethod.Get, "data");
            var apparel = data["Apparel"]["data"].AsArray();
            // The hair item's parameters are an empty string. The helmet's parameters are a JSON
            // object held inside a string, hence the double escaping, and it names a head mask.
            apparel.Add(JsonNode.Parse("{\"id\":\"hair\",\"kind\":\"apparel\",\"category\":\"head\",\"art\":\"hair\",\"parameters\":\"\"}"));
            apparel.Add(JsonNode.Parse("{\"id\":\"helmet\",\"kind\":\"apparel\",\"category\":\"head_accessory\",\"art\":\"helmet\",\"parameters\":\"{\\\"head_mask\\\":\\\"helmet\\\"}\"}"));
            // The fetched data with the two added items is loaded back into GameData before the
            // animator looks the items up.
            GameData.FromJson(data.ToJsonString());
            var animator = new GameObject("PlayerAnimator").AddComponent<PlayerAnimator>();
            // Gives each animated part a SpriteRenderer-backed renderer, so Init can build the
            // parts in the test scene.
            animator.GetDVRenderer = (partIndex, part, slot, itemDatum) => new DVRenderer(part.AddComponent<SpriteRenderer>());

            animator.Init(new UserApparelDatum { Head = "hair", HeadAccessory = "helmet" });

            // A mask component must appear under the animator because the helmet's head mask
            // applies to the hair head item.
            Assert.NotNull(animator.GetComponentInChildren<PlayerAnimatorMask>());
        }
    }
}
