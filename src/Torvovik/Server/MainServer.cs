/*
 * Wraps one network server: Init stores the port, creates a DVNServer through DVNManager, hooks
 * its connected, disconnected and message events, starts it on that port, and creates the
 * user-stats server. The private handlers re-raise each network event through this class's own
 * events, so those events only fire after Init.
 */
using VALVOLIX.DVN;
using Torvovik.Client;

namespace Torvovik.Server
{
    public class MainServer
	{
		public int Port { get; private set; }

		public DVNServer Network { get; private set; }

		public event DVNConnectedHandler Connected;

		public event DVNDisconnectedHandler Disconnected;

		public event DVNMessageHandler Message;

		public GameModes.WorldModeUserStatsServer WorldModeUserStatsServer { get; private set; }

		public void Init(int port)
		{
			Port = port;

			Network = DVNManager.AddServer();
			Network.Connected += OnConnected;
			Network.Disconnected += OnDisconnected;
			Network.Message += OnMessage;
			Network.Init(Port);

			WorldModeUserStatsServer = new GameModes.WorldModeUserStatsServer();
			WorldModeUserStatsServer.Init();
		}

		private void OnConnected(DVNConnection connection)
		{
			Connected?.Invoke(connection);
		}

		private void OnDisconnected(DVNConnection connection)
		{
			Disconnected?.Invoke(connection);
		}

		private void OnMessage(DVNConnection connection, DVNMessage message)
		{
			Message?.Invoke(connection, message);
		}
	}
}
