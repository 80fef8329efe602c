/*
 * Delegate types for stat events: current-value changes, ends of effects and modifiers, damage or
 * heal application, target lookup, and setup and teardown of a modifier's animators and particle
 * objects.
 */
using UnityEngine;

namespace VALVOLIX.Stats
{
    public delegate void DVStatCurrentChangedHandler(DVStat stat);

    public delegate void DVStatEffectEnd();

    public delegate void DVStatEffectsEnd();

    public delegate void DVStatModifierEndHandler();

    public delegate void DVStatModifierApplyDamageHandler(DVStatHolder statHolder, float value, DVStatModifier modifier, bool isHeal, bool isPercentageCurrent);

    public delegate DVStatHolder DVStatModifierGetTargetHandler(VALVOLIX.Data.DVStatModifierTarget target);

    public delegate void DVStatModifierAnimatorInitHandler(DVAnimator animator);

    public delegate void DVStatModifierAnimatorEndHandler(DVAnimator animator);

    public delegate void DVStatModifierParticlesInitHandler(GameObject gameObject);

    public delegate void DVStatModifierParticlesEndHandler(GameObject gameObject);
}
