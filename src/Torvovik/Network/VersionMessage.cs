/*
 * MessagePack payload of kind VersionMessage carrying a version string and nine integer counters,
 * one each for player, projectiles, stat effects, weapons, tiles, apparel, abilities, patrons and
 * spawners, keyed 1 to 10. Adding a counter needs a new key so that existing slots keep their
 * positions.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class VersionMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string version;
		[MessagePack.Key(2)] public int playerVersion;
		[MessagePack.Key(3)] public int projectilesVersion;
		[MessagePack.Key(4)] public int statEffectsVersion;
		[MessagePack.Key(5)] public int weaponsVersion;
		[MessagePack.Key(6)] public int tilesVersion;
		[MessagePack.Key(7)] public int apparelVersion;
		[MessagePack.Key(8)] public int abilitiesVersion;
		[MessagePack.Key(9)] public int patronsVersion;
		[MessagePack.Key(10)] public int spawnersVersion;
		
		public override DVNMessageKind MessageId => DVNMessageKind.VersionMessage;
		public VersionMessage() {}
	};
}
