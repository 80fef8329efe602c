/*
 * Shows the local player's class ability on the HUD. Init stores the controller and ability, loads
 * the ability art and activates the object, so it must run before Update has anything to read.
 * Each frame the border shows whether the ability can be used at the current sync frame, and a
 * fill bar tracks cooldown progress while the ability is not ready.
 */
using Data;
using Torvovik.Network;
using Tiles;
using Units;
using VALVOLIX;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
	public class ClassUI : MonoBehaviour
	{
		public const string AbilityArtPath = "Art/UI/Abilities/";

		public Image classImage;
		public Image classImageBorder;
		public Sprite readyBorder;
		public Sprite cooldownBorder;
		
		public FillBarUI cooldownFillBar;

		private PlayerNetworkController playerNetworkController;
		private PlayerUnitAbility playerUnitAbility;

		public void Init(PlayerNetworkController playerNetworkController, PlayerUnitAbility playerUnitAbility)
		{
			this.playerNetworkController = playerNetworkController;
			this.playerUnitAbility = playerUnitAbility;
			
			// When the ability sprite loads as null, the shared error sprite is shown instead.
			classImage.sprite = DVResources<Sprite>.Load(AbilityArtPath + playerUnitAbility.AbilityDatum.Art) ?? DVResources<Sprite>.Load("Art/error");
			gameObject.SetActive(true);
		}

		private void Update()
		{
			classImageBorder.sprite = playerUnitAbility.CanUse(playerNetworkController.Snapshot.SyncFrame) ? readyBorder : cooldownBorder;
			
			if (!playerUnitAbility.IsReady(playerNetworkController.Snapshot.SyncFrame))
			{
				// Fraction of the cooldown elapsed in sync frames, e.g. 30 frames since activation
				// out of a 120-frame cooldown fills 0.25.
				cooldownFillBar.Fill((float) (playerNetworkController.Snapshot.SyncFrame - playerUnitAbility.ActivationSyncFrame) / DVTileWorld.TimeToSyncFrame(playerUnitAbility.AbilityDatum.Cooldown));
				cooldownFillBar.gameObject.SetActive(true);
			}
			else
			{
				cooldownFillBar.gameObject.SetActive(false);
			}
		}
	}
}
