/*
 * Stat keys for units, spanning health, stamina multipliers, per-type resists, states like
 * invisible and stunned, movement speeds and god modes.
 */
namespace Units {
    public enum UnitStat {
        health, max_health, health_regen_percentage,
        health_regen_out_of_combat_percentage,

        stamina_damage_multiplier,
        stamina_heal_multiplier,

        /// <summary>
        /// A general damage resist comes first, followed by one resist per damage type.
        /// </summary>
        damage_resist, physical_resist,
        explosive_resist, fire_resist,
        frost_resist, 
        lightning_resist, poison_resist,
        corrosive_resist,
        
        hp_removal_resist,

        damage_negation, absorb, invisible, stunned,

        speed_multiplier, sprint_speed,
        sprint_speed_multiplier, movement_speed,

        swim_speed, climb_speed, climb_h_speed,


        jump_force,

        god, god_speed 
    }
}
