/*
 * Binds a networked player to its world mode, user data and a floating username label, and tracks
 * level-ups. Init creates the label under the shared screen-space UI and subscribes to the
 * camera's view updates, so the label follows the unit whenever the view changes. OnDestroy
 * removes that subscription and the label objects. ResetLastKnownLevel sets the baseline from
 * stored experience. UpdateLevel then compares the level from stored plus session experience
 * against that baseline.
 */
using VALVOLIX;
using GameModes;
using Torvovik.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Units;

public class Player : MonoBehaviour
{
    public PlayerNetwork PlayerNetwork { get; set; }
    private WorldMode WorldMode { get; set; }
    public Data.UserDatum UserDatum { get; set; }

    /// <summary>
    /// If UserDatum or its Username is null, this falls back to the network id, so PlayerNetwork
    /// must already be set.
    /// </summary>
    public string UsernameOrId => UserDatum?.Username ?? $"Player-{PlayerNetwork.Id}";

    public OtherPlayer OtherPlayer { get; set; }
    public PlayerUnit PlayerUnit { get; set; }
    public PlayerAnimator PlayerAnimator { get; set; }

    public GameObject PlayerUsernameHolder { get; private set; }
    public Text PlayerUsernameUI { get; private set; }
    public HackyTextOutline PlayerUsernameHackyTextOutline { get; private set; }

    public bool IsAFK { get; set; }
    public bool IsUserDatumLoaded { get; set; }

    /// <summary>
    /// The value stays -1 until a reset or update runs, so a first UpdateLevel at level 0 or higher
    /// counts as a level-up.
    /// </summary>
    public int LastKnownLevel { get; private set; } = -1;

    private readonly Vector3 usernameOffset = new(0f, 0.75f);

    /// <summary>
    /// This parses as IsAFK ? (AFK line + name) : (UsernameOrId ?? ""), so the empty fallback
    /// applies only when not AFK.
    /// </summary>
    public string GetDisplayUsername => IsAFK ? "<AFK>\n" + UsernameOrId : UsernameOrId ?? "";

    public Data.Stats.UserStats UserStatsSession { get; set; }

    public void Init(WorldMode worldMode)
    {
        WorldMode = worldMode;

        PlayerUsernameHolder = new GameObject($"{UsernameOrId}UsernameHolder", typeof(RectTransform));
        PlayerUsernameHolder.transform.SetParent(MainUI.Instance.screenSpaceWorldUI.playerUsernames.transform, false);

        PlayerUsernameUI = Instantiate(MainUI.Instance.screenSpaceWorldUI.playerUsernameResource,
                PlayerUsernameHolder.transform)
            .GetComponent<Text>();
        PlayerUsernameUI.text = GetDisplayUsername;
        PlayerUsernameHackyTextOutline = PlayerUsernameUI.GetComponent<HackyTextOutline>();
        PlayerUsernameHackyTextOutline.enabled = false;

        // Init must run before the camera next updates its view, because OnViewUpdated reads
        // PlayerUnit and the label.
        DVCamera2D.Instance.ViewUpdated += OnViewUpdated;
    }

    private void OnDestroy()
    {
        DVCamera2D.Instance.ViewUpdated -= OnViewUpdated;

        if (PlayerUsernameUI != null)
            Destroy(PlayerUsernameUI.gameObject);

        if (PlayerUsernameHolder != null)
            Destroy(PlayerUsernameHolder);
    }

    private void OnViewUpdated()
    {
        // The anchor point is 0.75 world units above the unit. It is rounded to whole pixels, then
        // raised 14 pixels times the camera Scale.
        var screenPosition = (Vector2)DVCamera2D.Instance.cam.WorldToScreenPoint(PlayerUnit.transform.position + usernameOffset);
        PlayerUsernameUI.transform.position = new Vector2(Mathf.Round(screenPosition.x)
          , Mathf.Round(screenPosition.y) + 14 * DVCamera2D.Instance.Scale);
        PlayerUsernameHackyTextOutline.UpdateTexts();
    }

    public void ResetLastKnownLevel()
    {
        LastKnownLevel = Data.Stats.UserStats.GetCurrentLevel(UserDatum.Stats.Experience);
    }

    public void UpdateLevel()
    {
        var newLevel = Data.Stats.UserStats.GetCurrentLevel(TotalExperience);
        // A jump from 3 to 5 calls LevelUp(5) once, with no call for level 4.
        if (newLevel > LastKnownLevel) LevelUp(newLevel);
        LastKnownLevel = newLevel;
    }

    public int TotalExperience => UserDatum.Stats.Experience + (UserStatsSession?.Experience ?? 0);

    private void LevelUp(int level)
    {
        Destroy(Instantiate(DVResources<GameObject>.Load("Prefabs/Particles/Player/LevelUp"),
            PlayerUnit.transform), 5f);

        // The particle effect plays for every player, but only the local player's own instance
        // gets the notification and chat message.
        if (PlayerNetwork.Id != WorldMode.PlayerController.PlayerNetwork.Id) return;

        WorldMode.NotificationsUI.Add($"Level Up: {level + 1}", 5f);
        ChatUI.Instance.AddMatchSystemMessage($"You leveled up to {level + 1}");
    }
}
