/*
 * Numeric codes for server broadcasts, as in the inspector handler's SendBroadcast call: a
 * BroadcastGroups value picks the receiving group and a ContentTypes byte tags the message kind.
 * ParserEventArgs carries one parsed message.
 */
using System;
using System.Net.Sockets;
using GalveTec.VisualStudio;

namespace GalveTec.ServerClient
{
	public class BroadcastGroups
	{
		public static int GalveTec = 1;
		public static int BuildAgent = 2;
		public static int BuildConsumer = 3;
		public static int LiveXaml = 4;
		public static int General = 5;
		public static int Inspector = 6;
		public static int Heartbeat = 255;
	}

	public class ContentTypes
	{
		public class General
		{
			public static byte ProjectInfoXml = 0;
			public static byte RuntimeLog = 1;
			public static byte WorkspaceLog = 2;
			public static byte Ping = 3;

			public static byte Event = 4;
		}

		public class Inspector
		{
			public static byte InstanceUpdate = 30;
			public static byte MethodWatch = 40;
			public static byte MethodWatchStart = 50;
			public static byte MethodWatchEnd = 60;
		}
	}

	/// <summary>
	/// Generic over the parsed message type, while Payload is an untyped object that consumers must
	/// cast.
	/// </summary>
	public class ParserEventArgs<TMessage> : EventArgs
	{
		public TMessage Message { get; set; }
		public object Payload { get; set; }
	}
}
