using GalveTec.ServerClient;

namespace GalveTec.Runtime
{
	/// <summary>
	/// The runtime's start inside the developer's app.
	/// </summary>
	public static class GalveTecRuntime
	{
		/// <summary>
		/// Connects to the development server and forwards the inspector's updates to it. The
		/// client is returned so the app can send its own broadcasts too.
		/// </summary>
		public static LiveServerClient Start(IGalveTecInspector inspector, string host = LiveServerClient.DefaultHost, int port = LiveServerClient.DefaultPort) {
			var client = new LiveServerClient(host, port);
			new GalveTecInspectorHandler(client, inspector);
			return client;
		}
	}
}
