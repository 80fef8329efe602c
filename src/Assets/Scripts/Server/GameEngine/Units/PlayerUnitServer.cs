using VALVOLIX.Logging;
using VALVOLIX.Server;

namespace Units {
	public class PlayerUnitServer : PlayerUnitNetwork {

		public override void Spawn() {
			Revive();

			base.Spawn();
		}
	}
}
