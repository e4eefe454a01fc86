using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GalveTec.ServerClient
{
	/// <summary>
	/// TCP client of the development server. A frame is the group id (int32), the content type
	/// (byte), the content's length (int32) and the content as UTF-8, little-endian throughout.
	/// </summary>
	public class LiveServerClient : IDisposable
	{
		public const string DefaultHost = "127.0.0.1";
		public const int DefaultPort = 5050;

		private readonly TcpClient _tcpClient;
		private readonly NetworkStream _stream;

		/// <summary>
		/// Raised on a background thread for each broadcast received; Message is (group, content
		/// type) and Payload the content string.
		/// </summary>
		public event EventHandler<ParserEventArgs<(int GroupId, byte ContentType)>> BroadcastReceived;

		public LiveServerClient(string host = DefaultHost, int port = DefaultPort) {
			_tcpClient = new TcpClient(host, port);
			_stream = _tcpClient.GetStream();
			Task.Run(ReceiveLoop);
		}

		public void SendBroadcast(string content, byte contentType, int groupId) {
			WriteFrame(_stream, content, contentType, groupId);
		}

		private void ReceiveLoop() {
			try {
				var reader = new BinaryReader(_stream);
				while (ReadFrame(reader) is var (groupId, contentType, content))
					BroadcastReceived?.Invoke(this, new ParserEventArgs<(int, byte)> { Message = (groupId, contentType), Payload = content });
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			}
		}

		/// <summary>
		/// The frame is written in one call under a lock on the stream, so frames from several
		/// threads never interleave.
		/// </summary>
		public static void WriteFrame(Stream stream, string content, byte contentType, int groupId) {
			var bytes = Encoding.UTF8.GetBytes(content);
			var frame = new MemoryStream();
			var writer = new BinaryWriter(frame);
			writer.Write(groupId);
			writer.Write(contentType);
			writer.Write(bytes.Length);
			writer.Write(bytes);
			lock (stream)
				stream.Write(frame.ToArray());
		}

		/// <summary>
		/// Returns null when the connection closed between frames.
		/// </summary>
		public static (int groupId, byte contentType, string content)? ReadFrame(BinaryReader reader) {
			int groupId;
			try {
				groupId = reader.ReadInt32();
			} catch (EndOfStreamException) {
				return null;
			}
			var contentType = reader.ReadByte();
			var content = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
			return (groupId, contentType, content);
		}

		public void Dispose() {
			_tcpClient.Dispose();
		}
	}
}
