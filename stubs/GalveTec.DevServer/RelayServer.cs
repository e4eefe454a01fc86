// STAND-IN: the real GalveTec development server can't be had. This small relay listens on
// loopback and hands every broadcast a client sends on to every other connected client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalveTec.ServerClient;

namespace GalveTec.DevServer
{
	public class RelayServer
	{
		private readonly TcpListener _listener;
		private readonly List<NetworkStream> _clients = new List<NetworkStream>();

		/// <summary>
		/// Called with (group, content type, content) for each relayed broadcast.
		/// </summary>
		public Action<int, byte, string> Relayed { get; set; }

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		public RelayServer(IPAddress address, int port) {
			_listener = new TcpListener(address, port);
			_listener.Start();
			Task.Run(AcceptLoop);
		}

		private async Task AcceptLoop() {
			while (true) {
				var client = await _listener.AcceptTcpClientAsync();
				var stream = client.GetStream();
				lock (_clients)
					_clients.Add(stream);
				_ = Task.Run(() => Relay(stream));
			}
		}

		private void Relay(NetworkStream from) {
			try {
				var reader = new BinaryReader(from);
				while (LiveServerClient.ReadFrame(reader) is var (groupId, contentType, content)) {
					Relayed?.Invoke(groupId, contentType, content);
					NetworkStream[] others;
					lock (_clients)
						others = _clients.FindAll(c => c != from).ToArray();
					foreach (var other in others) {
						try {
							LiveServerClient.WriteFrame(other, content, contentType, groupId);
						} catch (IOException) {
						}
					}
				}
			} catch (IOException) {
			}
			lock (_clients)
				_clients.Remove(from);
		}
	}
}
