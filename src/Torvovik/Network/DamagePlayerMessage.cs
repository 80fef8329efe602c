/*
 * MessagePack payload of kind DamagePlayerMessage holding integer time, id, damagedBy,
 * damagedByKillstreak and damagedByMultiKills fields plus a killed flag, keyed 1 to 6 in that
 * order.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class DamagePlayerMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int time;
		[MessagePack.Key(2)] public int id;
		[MessagePack.Key(3)] public int damagedBy;
		[MessagePack.Key(4)] public int damagedByKillstreak;
		[MessagePack.Key(5)] public int damagedByMultiKills;
		[MessagePack.Key(6)] public bool killed;

		public override DVNMessageKind MessageId => DVNMessageKind.DamagePlayerMessage;
		public DamagePlayerMessage() {}
	};
}
