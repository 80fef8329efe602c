/*
 * Runtime tile at one grid cell and layer of a DVTileWorld, holding static parameters and editable
 * properties through a DVTileBase, plus a lazily created session of per-match state. The
 * constructor attaches a weapon, a health unit or a spawner, depending on the parameters. Effects
 * flow through ApplyEffect, SetHasPower and ApplyWiredPower into SetTriggered. SetTriggered writes
 * the session, starts or stops decay, and marks the tile dirty in the world, along with the wire
 * network when the tile is a wire or wirable. Picking is tracked separately in the same session
 * with its own timestamp.
 */
using System.Collections.Generic;
using Data;
using VALVOLIX;
using Matches;
using Tiles;
using UnityEngine;
using Weapons;

namespace Tiles
{
    public sealed class DVTile
    {
        private DVTilePropertiesSession propertiesSession;

        /// <summary>
        /// For multi-part tiles, the main part is looked up by the position stored in PartOf.
        /// Single-part and main-part tiles return themselves. A missing main part logs a warning
        /// and falls back to this tile, so callers never get null.
        /// </summary>
        public DVTile MainPart
        {
            get
            {
                if (!Parameters.HasManyParts || Properties.MainPart)
                {
                    return this;
                }

                var mainPartTile = World.Get(Properties.PartOf);
                if (mainPartTile != null)
                {
                    return mainPartTile;
                }

                DVConsole.LogWarning($"[{nameof(DVTile)}] Main part is null ({Row}x{Column}-{Layer}-{Parameters.TileId})");
                return this;
            }
        }

        public DVTilePosition Position { get; }
        public int Row => Position.Row;
        public int Column => Position.Column;
        public int Layer => Position.Layer;
        public DVTileBase TileBase { get; }
        public DVTileParameters Parameters => TileBase.Parameters;
        public int Id => Parameters.TileId;
        /// <summary>
        /// Properties are created empty on first access if the base has none, so reading them never
        /// yields null.
        /// </summary>
        public DVTileProperties Properties => TileBase.GetOrCreateProperties();

        public DVTilePropertiesSession PropertiesSession
        {
            // The session is created on first read. Triggered below reads the field directly, so
            // checking it does not allocate a session.
            get => propertiesSession ?? (PropertiesSession = new DVTilePropertiesSession());
            private set => propertiesSession = value;
        }

        /// <summary>
        /// A gate stops colliding while it is triggered; any other tile follows IsCollidable alone.
        /// </summary>
        public bool IsCurrentlyCollidable =>
            Parameters.IsCollidable &&
            (!Parameters.Gate || !Triggered);

        public DVTileObject TileObject { get; set; }
        public bool TileObjectExists { get; set; }
        /// <summary>
        /// True only while the world holds this exact instance at its position; a replaced or
        /// removed tile reads false.
        /// </summary>
        public bool ExistsInWorld => World.Get(Position) == this;
        public Weapon Weapon { get; private set; }
        public DVTileUnit TileUnit { get; private set; }
        public DVTileUnitSpawner TileUnitSpawner { get; private set; }

        public DVTileWorld World { get; }

        public List<DVTileCacheId> TileCacheIds { get; set; }

        public bool Removed { get; set; }

        /// <summary>
        /// The three sync-frame markers start at -1, before any sync frame has been recorded.
        /// </summary>
        public int LastDirtySyncFrame { get; set; } = -1;

        public int LastRefreshDirtySyncFrame { get; set; } = -1;

        public int LastRefreshDirtyWiresSyncFrame { get; set; } = -1;

        public DVTile(DVTilePosition position, DVTileParameters parameters, DVTileWorld world)
        {
            Position = position;
            TileBase = new DVTileBase {Parameters = parameters, Tile = this};
            // World is assigned before the Init calls because CreateTileUnit and InitSpawner
            // parent new objects under the world's transform.
            World = world;

            if (Parameters.Effect == TileEffect.WEAPON_ATTACK ||
                Parameters.Effect == TileEffect.WEAPON_ATTACK_TRIGGERED)
            {
                InitWeapon();
            }

            if (Parameters.Health > 0)
            {
                InitTileUnit();
            }

            if (Parameters.Spawner)
            {
                InitSpawner(world);
            }
        }

        private void InitWeapon()
        {
            // AttackSpeed is a delegate that reads Parameters on each call, so a later
            // UpdatePartParameters that replaces the parameters also changes the attack speed.
            Weapon = new Weapon
            {
                AttackSpeed = () => Parameters.Weapon.AttackSpeed
            };
        }

        private void InitTileUnit()
        {
            // The unit starts at the health given by the parameters, with spawn time 0.
            TileUnit = CreateTileUnit(new DVTileUnitDatum {Health = Parameters.Health}, 0);
        }

        private void InitSpawner(DVTileWorld world)
        {
            TileUnitSpawner = new GameObject($"{nameof(DVTileUnitSpawner)}-{Id}").AddComponent<DVTileUnitSpawner>();
            // Parenting with worldPositionStays false keeps the new object's local transform
            // unchanged, so it sits at the world object's origin.
            TileUnitSpawner.transform.SetParent(world.transform, false);
            TileUnitSpawner.Init(this);
        }

        public DVTileUnit CreateTileUnit(DVTileUnitDatum datum, float spawnTime)
        {
            var tileUnit = new GameObject($"{nameof(DVTileUnit)}-{Id}").AddComponent<DVTileUnit>();
            tileUnit.transform.SetParent(World.transform, false);

            tileUnit.Init(this, datum, spawnTime);

            return tileUnit;
        }

        public void UpdatePartParameters()
        {
            // Merges in the part entry chosen by PartIndex. For example, PartIndex 1 with a
            // three-entry Parts array combines Parts[1], while an index of 3 or more leaves the
            // parameters unchanged.
            if (Parameters.Parts != null && (Properties.PartIndex < Parameters.Parts.Length))
            {
                TileBase.Parameters = DVTileParameters.Combine(Parameters, Parameters.Parts[Properties.PartIndex]);
            }
        }

        #region Effect

        private void SetHasPower(bool value)
        {
            var propertiesSession = PropertiesSession;
            if (propertiesSession.HasPower == value)
            {
                return;
            }

            propertiesSession.HasPower = value;
            // When power is gained and the properties define a wire on/off duration, the triggered
            // state is left alone here; losing power always goes on to untrigger.
            if (value && Properties.HasWireOnOffDuration)
            {
                return;
            }

            // This resolves to the public (bool, bool) overload with setDirty false, so the
            // trigger time is World.Time and the dirty marking is skipped.
            SetTriggered(value, false);
        }

        public bool Triggered =>
            propertiesSession != null && propertiesSession.Triggered;

        private bool SetTriggered(bool value, float time, bool setDirty = true)
        {
            var propertiesSession = PropertiesSession;
            // A broken tile can only be untriggered; a request to trigger it becomes false.
            if (propertiesSession.Broken)
            {
                value = false;
            }

            // The time is stamped even when the state does not change, so repeated requests
            // refresh it; the method returns true only when the state flips.
            propertiesSession.LastSetTriggeredTime = time;
            if (propertiesSession.Triggered == value)
            {
                return false;
            }

            propertiesSession.Triggered = value;
            SetTriggeredDecay(value, propertiesSession);
            if (setDirty)
            {
                SetTriggeredSetDirty();
            }

            return true;
        }

        private void SetTriggeredDecay(bool value, DVTilePropertiesSession propertiesSession)
        {
            if (value)
            {
                var properties = Properties;
                // Decay starts on trigger when either delay is positive; untriggering always stops
                // it.
                if (properties.DecayDelayMS > 0 ||
                    properties.DecayOnDelayMS > 0)
                {
                    propertiesSession.Decaying = true;
                }
            }
            else
            {
                propertiesSession.Decaying = false;
            }
        }

        public void SetTriggeredSetDirty()
        {
            World.Dirty.SetDirty(this, false, false);
            var parameters = Parameters;
            if (parameters.Wire ||
                parameters.Wirable)
            {
                World.Wires.SetDirtyWireAndWirable(this);
            }
        }

        public bool SetTriggered(bool value, bool setDirty = true)
        {
            return
                SetTriggered(value, World.Time, setDirty);
        }

        public void ApplyWiredPower()
        {
            var properties = Properties;
            var propertiesSession = PropertiesSession;
            // Example with RequiredWirePower 2: WirePower 3 powers a normal tile but not a
            // reversed one, WirePower 1 does the opposite, and WirePower 2 powers both.
            var hasPower = properties.ReversedWirePower
                ? propertiesSession.WirePower <= properties.RequiredWirePower
                : propertiesSession.WirePower >= properties.RequiredWirePower;
            SetHasPower(hasPower);
        }

        public bool ApplyEffect(bool interact, float time, int? triggeredSyncValue = null)
        {
            // A sync value, when given, overrides the effect's own choice: 0 means untriggered and
            // any other number means triggered.
            bool? triggered = triggeredSyncValue == null ? (bool?) null : triggeredSyncValue.Value != 0;
            if (Parameters.Effect == TileEffect.TRIGGER)
            {
                // TRIGGER reports whether the state changed. The interact variants below report
                // true whenever interact is set, whether or not anything changed. Other effects,
                // and no interaction, return false.
                return ApplyEffectTrigger(time, triggered);
            }

            if (Parameters.Effect == TileEffect.INTERACT_TRIGGER)
            {
                if (ApplyEffectInteractTrigger(interact, time, triggered)) return true;
            }
            else if (Parameters.Effect == TileEffect.INTERACT_REVERSE_TRIGGER)
            {
                if (ApplyEffectInteractReverseTrigger(interact, time, triggered)) return true;
            }
            else if (Parameters.Effect == TileEffect.INTERACT_REPAIR)
            {
                if (ApplyEffectInteractRepair(interact)) return true;
            }

            return false;
        }

        private bool ApplyEffectTrigger(float time, bool? triggered)
        {
            return SetTriggered(triggered ?? true, time);
        }

        private bool ApplyEffectInteractTrigger(bool interact, float time, bool? triggered)
        {
            if (interact)
            {
                SetTriggered(triggered ?? true, time);
                return true;
            }

            return false;
        }

        private bool ApplyEffectInteractReverseTrigger(bool interact, float time, bool? triggered)
        {
            if (interact)
            {
                // Without a sync value, each interaction toggles the current state.
                SetTriggered(triggered ?? !Triggered, time);
                return true;
            }

            return false;
        }

        private bool ApplyEffectInteractRepair(bool interact)
        {
            if (interact)
            {
                // This relies on TileUnit, which the constructor creates only when
                // Parameters.Health > 0.
                TileUnit.Revive();
                return true;
            }

            return false;
        }

        public void ApplyEffectEnd()
        {
            // Only TRIGGER tiles with no decay delay drop their trigger when the effect ends; with
            // a delay, the tile stays triggered here.
            if (Parameters.Effect == TileEffect.TRIGGER && Properties.DecayDelayMS == 0)
            {
                SetTriggered(false, true);
            }
        }

        #endregion

        #region Pick

        public bool SetPicked(bool value, float time, bool forced = false)
        {
            var propertiesSession = PropertiesSession;
            // With forced set, the flag is rewritten even when unchanged and the method reports
            // true.
            if (!forced && propertiesSession.Picked == value)
            {
                return false;
            }

            propertiesSession.Picked = value;
            if (value)
            {
                // PickedTime is kept on unpick, so it always holds the last pick time.
                propertiesSession.PickedTime = time;
            }

            return true;
        }

        public bool SetPicked(bool value)
        {
            return SetPicked(value, World.Time, false);
        }

        #endregion

        public static Color32 GetColor(BaseDVTileParameters parameters, DVTileProperties properties, byte alpha = 255)
        {
            // The property colour wins over the parameter colour. A null properties object or a
            // null property colour falls back to the parameter colour.
            return VALVOLIX.Utils.ColorUtils.HexToColor(properties?.Color ?? parameters.Color, alpha);
        }

        public override string ToString()
        {
            return $"Tile-{Position.ToString()}-{Id}-{TileData.Get(Id).Name}";
        }
    }
}
