using System;

namespace GalveTec.Runtime
{
	/// <summary>
	/// The app's object inspector; the app hands its implementation to GalveTecRuntime.Start.
	/// </summary>
	public interface IGalveTecInspector
	{
		event EventHandler<string> SerializedInstanceUpdate;

		void StartInspector();
	}
}
