/*
 * MessagePack payload of kind ConnectedAuthenticatedMessage with no fields, so its MessageId alone
 * carries the meaning.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class ConnectedAuthenticatedMessage : DVNMessageBase
	{
		public override DVNMessageKind MessageId => DVNMessageKind.ConnectedAuthenticatedMessage;
		public ConnectedAuthenticatedMessage() {}
	};
}
