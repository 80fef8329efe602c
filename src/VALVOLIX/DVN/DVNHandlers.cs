/*
 * Delegate types for the connect, disconnect and message events that DVNNode raises.
 */
namespace VALVOLIX.DVN
{
    public delegate void DVNConnectedHandler(DVNConnection connection);

    public delegate void DVNDisconnectedHandler(DVNConnection connection);

    public delegate void DVNMessageHandler(DVNConnection connection, DVNMessage message);
}
