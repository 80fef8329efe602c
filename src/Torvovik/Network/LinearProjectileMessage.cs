/*
 * MessagePack payload of kind LinearProjectileMessage describing a projectile entirely in
 * integers: time, id, an array of stat effect ids, weapon, owner, x, y, angle, projectile count,
 * pierce, damage, damage multiplier, speed, team and projectiles per attack spread, keyed 1 to 15.
 * Changing any key number changes the wire layout, so every peer must use the same numbering.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class LinearProjectileMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int time;
		[MessagePack.Key(2)] public int id;
		[MessagePack.Key(3)] public int[] statEffectIds;
		[MessagePack.Key(4)] public int weaponId;
		[MessagePack.Key(5)] public int ownerId;
		[MessagePack.Key(6)] public int x;
		[MessagePack.Key(7)] public int y;
		[MessagePack.Key(8)] public int angle;
		[MessagePack.Key(9)] public int projectiles;
		[MessagePack.Key(10)] public int pierce;
		[MessagePack.Key(11)] public int damage;
		[MessagePack.Key(12)] public int damageMultiplier;
		[MessagePack.Key(13)] public int speed;
		[MessagePack.Key(14)] public int teamId;
		[MessagePack.Key(15)] public int projectilesPerAttackSpread;
		
		public override DVNMessageKind MessageId => DVNMessageKind.LinearProjectileMessage;
		public LinearProjectileMessage() {}
	};
}
