/*
 * Shows health, shield and stamina as fill bars with 'current/max' text. Init keeps the three max
 * stats and subscribes to each current-value event. Nothing is drawn until the first change event
 * arrives, and each max is read again at every event.
 */
using VALVOLIX.Stats;
using Units;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class StatusUI : MonoBehaviour
    {
        // Assignables
        public FillBarUI healthBar;
        public FillBarUI shieldBar;
        public FillBarUI staminaBar;
        public Text healthBarText;
        public Text shieldBarText;
        public Text staminaBarText;

        public BuffsUI buffsUI;
        public ShooterUI shooterUI;
        public ClassUI classUI;

        // Values
        DVStat maxHealth;
        DVStat maxShieldHealth;
        DVStat maxStaminaHealth;

        public void Init(PlayerUnit playerUnit)
        {
            // Init max values
            maxHealth = playerUnit.MaxHealth;
            maxShieldHealth = playerUnit.Shield.MaxHealth;
            maxStaminaHealth = playerUnit.Stamina.MaxHealth;

            playerUnit.Health.CurrentChanged += OnHealthChanged;
            playerUnit.Shield.Health.CurrentChanged += OnShieldChanged;
            playerUnit.Stamina.Health.CurrentChanged += OnStaminaChanged;
        }

        private void OnHealthChanged(DVStat stat)
        {
            // Rounds up and floors at 0, so 12.3 shows as 13 and -4 as 0; the bar fill uses the
            // same value over the max.
            float current = Mathf.Max(Mathf.Ceil(stat.Current), 0);
            healthBar.Fill(current / maxHealth.Current);
            healthBarText.text = $"{current:F0}/{maxHealth.Current:F0}";
        }

        private void OnShieldChanged(DVStat stat)
        {
            // A max of zero or less gives an empty bar instead of dividing; the shield text is
            // rounded up but not floored at 0.
            float percent = maxShieldHealth.Current <= 0 ? 0 : stat.Current / maxShieldHealth.Current;
            shieldBar.Fill(percent);
            shieldBarText.text = $"{Mathf.Ceil(stat.Current):F0}/{maxShieldHealth.Current:F0}";
        }

        private void OnStaminaChanged(DVStat stat)
        {
            float current = Mathf.Max(Mathf.Ceil(stat.Current), 0);
            staminaBar.Fill(current / maxStaminaHealth.Current);
            staminaBarText.text = $"{current:F0}/{maxStaminaHealth.Current:F0}";
        }
    }
}
