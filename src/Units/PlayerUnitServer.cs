
/*
 * On the server, Spawn revives the player at once after a kill.
 */
namespace Units {
	public class PlayerUnitServer : PlayerUnitNetwork {

		public override void Spawn() {
			Revive();

			base.Spawn();
		}
	}
}
