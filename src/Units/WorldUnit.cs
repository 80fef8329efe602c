/*
 * Unit base that sets up health and shield and routes stat-modifier targets to the matching stat
 * holder.
 */
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Units;

namespace Units
{
    public class WorldUnit : Unit
    {
        protected void InitWorldUnit(float baseHealth, float baseShield)
        {
            InitHealth(baseHealth);
            Init(baseShield);
            StatHolder.GetTarget = OnDVStatModifierGetTarget;
        }

        /// <summary>
        /// Self, enemies and player resolve to the unit's own holder and shield to the shield's
        /// holder. Stamina and weapon give null, and any other target logs an error and gives null.
        /// </summary>
        private DVStatHolder OnDVStatModifierGetTarget(DVStatModifierTarget target)
        {
            switch (target)
            {
                case DVStatModifierTarget.self:
                case DVStatModifierTarget.enemies:
                case DVStatModifierTarget.player:
                    return StatHolder;
                case DVStatModifierTarget.shield:
                    return Shield.StatHolder;
                case DVStatModifierTarget.stamina:
                case DVStatModifierTarget.weapon:
                    return null;
                default:
                    DVConsole.LogError($"[{nameof(WorldUnit)}] Invalid Target: {target}");
                    return null;
            }
        }
    }
}
