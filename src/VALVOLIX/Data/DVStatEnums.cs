/*
 * Enumerations for stat effect and modifier data: targets, elements and their colors, modifier
 * kinds, triggers, particles, conditions, actions, custom multipliers, effect kinds and stacking.
 */
namespace VALVOLIX.Data
{
    /// <summary>
    /// Each enum numbers its members from 0, so a datum field missing from JSON keeps the first
    /// member, for example self here or none for stacking.
    /// </summary>
    public enum DVStatModifierTarget
    {
        self,
        player,
        shield,
        target,
        enemies,
        stamina,
        weapon
    }

    public enum DVStatModifierElement
    {
        physical,
        explosive,
        fire,
        frost,
        lightning,
        nature,
        poison,
        corrosive,
        hp_removal
    }

    /// <summary>
    /// Only five elements have an entry here; physical, explosive, poison and hp_removal have no
    /// named member.
    /// </summary>
    public enum DVStatModifierElementColor : uint
    {
        fire = 0xFF6A00,
        frost = 0x7FD8FF,
        lightning = 0xFFEE4A,
        nature = 0x5FCF4A,
        corrosive = 0xA6D92B
    }

    public enum DVStatModifierKind
    {
        set,
        add,
        multiply,
        multiply_percentage,
        damage,
        damage_percentage_current,
        heal,
        heal_percentage_current
    }

    public enum DVStatModifierTriggerEvent
    {
        damage_taken
    }

    public enum DVStatModifierParticlesKind
    {
        instances,
        value
    }

    public enum DVStatModifierConditionKind
    {
        equal,
        less_or_equal,
        more_or_equal
    }

    public enum DVStatModifierActionKind
    {
        destroy
    }

    public enum DVStatCustomValueMultiplier
    {
        none,
        missing_health_percentage
    }

    public enum DVStatEffectKind
    {
        powerup,
        ability_effect
    }

    public enum DVStatEffectStacksKind
    {
        none,
        reset_duration
    }
}
