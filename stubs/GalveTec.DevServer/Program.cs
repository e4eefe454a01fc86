// STAND-IN for the GalveTec development server: see RelayServer.cs.
// Usage: GalveTec.DevServer [port] [host]; the host defaults to 127.0.0.1.
using System;
using System.Net;
using System.Threading;
using GalveTec.DevServer;
using GalveTec.ServerClient;

var port = args.Length > 0 ? int.Parse(args[0]) : LiveServerClient.DefaultPort;
var host = IPAddress.Parse(args.Length > 1 ? args[1] : LiveServerClient.DefaultHost);
var server = new RelayServer(host, port);
server.Relayed = (group, contentType, content) =>
	Console.WriteLine($"group {group} type {contentType}: {content.Replace("\n", "\\n")}");
Console.WriteLine($"GalveTec development server stand-in listening on {host}:{server.Port}");
Thread.Sleep(Timeout.Infinite);
