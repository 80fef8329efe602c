/*
 * Declares a callback receiving the Matchmaker that was created.
 */
using VALVOLIX.DVN;
using Torvovik.Network;
using JetBrains.Annotations;
using UnityEngine;
using VALVOLIX.Utils;

namespace Torvovik.MasterServer {
    public delegate void MatchmakerCreatedHandler(Matchmaker matchmaker);
}
