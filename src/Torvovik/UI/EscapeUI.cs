/*
 * Handles the Escape key for panels that register with this singleton. On Escape it closes only
 * the first panel, from the end of EscapeToggleOff, whose key object still exists and which
 * reports itself active, and then stops. If no such panel is found, it calls every EscapeToggleOn
 * action with true, starting with the last one added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torvovik.UI
{
	public class EscapeUI : MonoBehaviour
    {
        public static EscapeUI Instance { get; private set; }
        public readonly Dictionary<GameObject, (Func<bool> isActive, Action<bool> toggle)> EscapeToggleOff = new Dictionary<GameObject, (Func<bool> isActive, Action<bool> toggle)>();
        public readonly List<Action<bool>> EscapeToggleOn = new List<Action<bool>>();

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (!TorvovikInput.Escape)
            {
                return;
            }

            for (var i = EscapeToggleOff.Count - 1; i >= 0; i--)
            {
                var kvp = EscapeToggleOff.ElementAt(i);

                // A destroyed Unity object tests false, so entries for destroyed panels are
                // skipped but stay registered.
                if (!kvp.Key)
                {
                    continue;
                }

                if (!kvp.Value.isActive())
                {
                    continue;
                }

                // One Escape press closes at most one panel.
                kvp.Value.toggle(false);
                return;
            }

            for (var i = EscapeToggleOn.Count - 1; i >= 0; i--)
            {
                EscapeToggleOn[i](true);
            }
        }
    }
}
