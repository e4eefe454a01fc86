/*
 * Immutable carrier for an inspector update: the keys of the objects still alive, plus the key and
 * HTML of the one object that changed.
 */
namespace GalveTec.Dashboard.Services {
    public class InspectorInstanceUpdate {
        public string[] AliveObjects { get; }
        public string UpdatedObjectKey { get; }
        public string UpdateHtml { get; }

        public InspectorInstanceUpdate(string[] aliveObjects, string updatedObjectKey, string updateHtml) {
            AliveObjects = aliveObjects;
            UpdatedObjectKey = updatedObjectKey;
            UpdateHtml = updateHtml;
        }
    }
}
