// The app's part: connects through the runtime's start, hands in a small inspector and sends a
// few method-watch messages. Usage: RuntimeExample [port] [host].
using System;
using System.Threading;
using GalveTec.Runtime;
using GalveTec.ServerClient;

var port = args.Length > 0 ? int.Parse(args[0]) : LiveServerClient.DefaultPort;
var host = args.Length > 1 ? args[1] : LiveServerClient.DefaultHost;

using var client = GalveTecRuntime.Start(new CounterInspector(), host, port);

var time = DateTime.Now.ToString("HH:mm:ss");
client.SendBroadcast($"{time}\nShop.Cart AddItem\n\"apple\", 3", ContentTypes.Inspector.MethodWatchStart, BroadcastGroups.Inspector);
client.SendBroadcast($"{time}\ncount = 3", ContentTypes.Inspector.MethodWatch, BroadcastGroups.Inspector);
client.SendBroadcast($"{time}\ntotal = 4.5 < 10", ContentTypes.Inspector.MethodWatch, BroadcastGroups.Inspector);
client.SendBroadcast(time, ContentTypes.Inspector.MethodWatchEnd, BroadcastGroups.Inspector);
Console.WriteLine("Sent 3 inspector updates and 4 method-watch messages.");
Thread.Sleep(500);

/// <summary>
/// Reports three updates of one counter object as soon as it is started.
/// </summary>
class CounterInspector : IGalveTecInspector
{
	public event EventHandler<string> SerializedInstanceUpdate;

	public void StartInspector() {
		for (var i = 1; i <= 3; i++)
			SerializedInstanceUpdate?.Invoke(this, $"<Instance Key=\"counter\"><Count>{i}</Count></Instance>");
	}
}
