/*
 * Subscribes to the inspector's serialized-instance updates before starting it, then broadcasts
 * each update string to the Inspector group as InstanceUpdate; with a null client, updates are
 * dropped.
 */
using GalveTec.ServerClient;

namespace GalveTec.Runtime
{
	class GalveTecInspectorHandler
	{
		private readonly LiveServerClient _client;
		private readonly IGalveTecInspector _inspector;

		public GalveTecInspectorHandler(LiveServerClient client, IGalveTecInspector inspector) {
			_client = client;
			_inspector = inspector;

			_inspector.SerializedInstanceUpdate += Inspector_SerializedInstanceUpdate;
			_inspector.StartInspector();
		}

		private void Inspector_SerializedInstanceUpdate(object sender, string e) {
			_client?.SendBroadcast(e, ContentTypes.Inspector.InstanceUpdate, BroadcastGroups.Inspector);
		}

		internal void Restart() {
		}
	}
}
