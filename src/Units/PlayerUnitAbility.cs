/*
 * Tracks one ability of a player unit: its cooldown in sync frames, whether there is enough
 * stamina to use it, and the triggers it runs. TryActivate checks the cooldown and records the
 * activation frame before calling Activate. Activate spends the stamina cost first and stops if
 * that fails. The static Deactivate removes the effect an add_effect trigger applied from the
 * unit, its shield and its weapon target.
 */
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Tiles;

namespace Units
{
    public class PlayerUnitAbility
    {
        public AbilityDatum AbilityDatum { get; }
        public PlayerUnitNetwork PlayerUnitNetwork { get; }
        public int ActivationSyncFrame { get; private set; }

        public bool IsReady(int syncFrame)
        {
            // The cooldown is compared in whole sync frames and must be strictly exceeded. A
            // cooldown of 0 is always ready.
            return AbilityDatum.Cooldown == 0 || (syncFrame - ActivationSyncFrame) > DVTileWorld.TimeToSyncFrame(AbilityDatum.Cooldown);
        }

        public bool CanUse(int syncFrame)
        {
            // The stamina cost is scaled by the multiplier stat, so a cost of 10 with a multiplier
            // of 1.5 needs 15 current stamina.
            return IsReady(syncFrame) && PlayerUnitNetwork.Stamina.Health.Current >= AbilityDatum.StaminaCost * PlayerUnitNetwork.StaminaDamageMultiplier.Current;
        }
        
        public PlayerUnitAbility(AbilityDatum abilityDatum, PlayerUnitNetwork playerUnitNetwork)
        {
            AbilityDatum = abilityDatum;
            PlayerUnitNetwork = playerUnitNetwork;
            // Starting one cooldown before frame zero makes the ability ready once the sync frame
            // is above zero.
            ActivationSyncFrame = DVTileWorld.TimeToSyncFrame(-AbilityDatum.Cooldown);
        }

        public bool TryActivate(int syncFrame)
        {
            if (IsReady(syncFrame))
            {
                // The cooldown starts here even if Activate then stops for lack of stamina.
                ActivationSyncFrame = syncFrame;
                Activate();
                return true;
            }

            return false;
        }

        public void Activate()
        {
            if (!PlayerUnitNetwork.PlayerNetworkController.ConsumeStamina(AbilityDatum.StaminaCost)) return;

            foreach (var unitTriggerDatum in AbilityDatum.Triggers)
            {
                switch (unitTriggerDatum.Kind)
                {
                    case UnitTriggerKind.add_effect:
                        // Removing the same effect first keeps a reactivation from stacking it.
                        Deactivate(PlayerUnitNetwork, unitTriggerDatum);
                        var statEffect = DVStatEffectData.Get(e => e.Id == unitTriggerDatum.Value);
                        PlayerUnitNetwork.AddStatEffect(statEffect, PlayerUnitNetwork.PlayerNetworkController.PlayerNetwork.Id, null, 0);
                        break;
                    case UnitTriggerKind.jump:
                        PlayerUnitNetwork.PlayerNetworkController.Jump();
                        // The jump is held for JumpSteps frames, counted from the activation
                        // frame.
                        PlayerUnitNetwork.PlayerNetworkController.HoldJumpUntil = ActivationSyncFrame + PlayerUnitNetwork.PlayerNetworkController.JumpSteps;
                        break;
                    default:
                        DVConsole.LogWarning($"[{nameof(PlayerUnitAbility)}] Unknown ability trigger kind: {unitTriggerDatum.Kind}");
                        break;
                }
            }
        }

        public static void Deactivate(PlayerUnitNetwork playerUnitNetwork, UnitTriggerDatum unitTriggerDatum)
        {
            switch (unitTriggerDatum.Kind)
            {
                case UnitTriggerKind.add_effect:
                    playerUnitNetwork.StatHolder.RemoveStatEffects(effect => effect.Datum.Id == unitTriggerDatum.Value);
                    playerUnitNetwork.Shield.StatHolder.RemoveStatEffects(effect => effect.Datum.Id == unitTriggerDatum.Value);
                    playerUnitNetwork.StatHolder.GetTarget(DVStatModifierTarget.weapon)?.RemoveStatEffects(effect => effect.Datum.Id == unitTriggerDatum.Value);
                    break;
                case UnitTriggerKind.jump:
                    break;
                default:
                    DVConsole.LogWarning($"[{nameof(PlayerUnitAbility)}] Unknown ability trigger kind: {unitTriggerDatum.Kind}");
                    break;
            }
        }
    }
}
