/*
 * Declares the handler signature taking a DVNConnection and its ConnectedAuthMessage.
 */
using VALVOLIX.DVN;
using Torvovik.Network;

namespace Matches {
    public delegate void MatchConnectedAuthHandler(DVNConnection connection, ConnectedAuthMessage message);
}
