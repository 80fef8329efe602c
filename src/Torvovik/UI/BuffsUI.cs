/*
 * Spawns and removes BuffUI icons under this transform. AddUniquePowerup works out the time left
 * from the powerup's start time and the world clock. It then destroys existing icons with the same
 * datum Id. Finally it adds one icon from the datum's art or, when there is no art, one per
 * distinct modifier icon. Init must supply the world before AddUniquePowerup runs, because it
 * reads world.Time. Remove destroys the children that match an optional predicate, or all of them
 * when none is given.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Tiles;
using Units;
using UnityEngine;

namespace Torvovik.UI
{
    public class BuffsUI : MonoBehaviour
    {
        public GameObject buff;
        DVTileWorld world;

        public void Init(DVTileWorld world)
        {
            this.world = world;
        }

        void AddBuffUI(DVStatEffectDatum statEffectDatum, Sprite sprite, BuffKind buffKind, float duration = 0, DVStatEffects statEffects = null, DVStatModifierDatum modifierDatum = null)
        {
            // A missing sprite falls back to Art/error, so an icon always has an image.
            Instantiate(buff, transform).GetComponent<BuffUI>().Init(statEffectDatum, sprite != null ? sprite : DVResources<Sprite>.Load("Art/error"), buffKind, duration, statEffects, modifierDatum);
        }

        public void AddUniquePowerup(Powerup powerup, float time, BuffKind buffKind)
        {
            DVStatEffectDatum datum = powerup.StatEffects.Datum;
            float duration = datum.FullDuration;
            // A FullDuration that is zero or negative is treated as infinite, and such a powerup
            // gets no icon.
            if (duration <= 0)
            {
                DVConsole.LogWarning($"[BuffsUI] Duration for {datum.Id} is infinite! ({duration})");
                return;
            }

            // For example, a start time of 100, a world time of 103 and a FullDuration of 10 leave
            // 7 seconds.
            duration = time - world.Time + datum.FullDuration;
            if (duration <= 0)
            {
                DVConsole.Log($"[BuffsUI] {datum.Id} already ended");
                return;
            }

            // Destroying earlier icons with the same Id makes a reapplied powerup refresh its icon
            // instead of stacking a second one.
            foreach (BuffUI buffUI in GetComponentsInChildren<BuffUI>())
            {
                if (buffUI.Datum.Id == datum.Id)
                {
                    Destroy(buffUI.gameObject);
                }
            }

            if (!string.IsNullOrEmpty(datum.Art))
            {
                Sprite sprite = DVResources<Sprite>.Load($"Art/UI/{datum.Art}");
                AddBuffUI(powerup.StatEffects.Datum, sprite, buffKind, duration, powerup.StatEffects);
            }
            else
            {
                // On this path the buffKind argument is not used, and the kind comes from
                // datum.Kind inside AddBuffIconFromModifiers.
                AddBuffIconFromModifiers(powerup.StatEffects, datum);
            }
        }

        public void AddBuffIconFromModifiers(DVStatEffects statEffects, DVStatEffectDatum datum)
        {
            List<string> icons = new List<string>();
            // The icons list removes duplicates, so two modifiers that share an IconArt give one
            // icon tied to the first of them.
            foreach (DVStatModifierDatum modifierDatum in datum.Modifiers)
            {
                if (!string.IsNullOrEmpty(modifierDatum.IconArt) 
                    && !icons.Contains(modifierDatum.IconArt))
                {
                    icons.Add(modifierDatum.IconArt);
                    Sprite sprite = DVResources<Sprite>.Load($"Art/UI/{modifierDatum.IconArt}");
                    // ability_effect maps to Good and every other kind maps to Bad. The duration
                    // passed is 0 because BuffUI times these icons from the live statEffects.
                    AddBuffUI(datum, sprite, datum.Kind == DVStatEffectKind.ability_effect ? BuffKind.Good : BuffKind.Bad, 0, statEffects, modifierDatum);
                }
            }
        }

        /// <summary>
        /// A null condition removes every child BuffUI.
        /// </summary>
        public void Remove(Func<BuffUI, bool> condition = null)
        {
            foreach (BuffUI buffUI in GetComponentsInChildren<BuffUI>())
            {
                if (buffUI != null)
                {
                    Remove(buffUI, condition);
                }
            }
        }

        static void Remove(BuffUI buffUI, Func<BuffUI, bool> condition = null)
        {
            if (condition == null || condition(buffUI))
            {
                Destroy(buffUI.gameObject);
            }
        }
    }
}
