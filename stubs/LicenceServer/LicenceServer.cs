// Stand-in for the licence server that the licence login connects to (authorizationIP, a websocket).
// It listens on the loopback address only. On each connection it sends "true"; to every
// Certificate message it answers an InitalPlatform message with Pass false and a status saying the
// licence is refused. It never answers Pass true: the licence check stays in force.
// Run: mono LicenceServer.exe [port] (11020 when no port is given); stop it by ending the process.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public class LicenceServer
    {
        public const string RefusedStatus = "授權驗證未通過，拒絕使用";

        private readonly TcpListener listener;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 11020;
            Start(port);
            Console.WriteLine("licence server stand-in (always refuses) on ws://127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port and accepts connections on a background
        /// thread until Stop.
        /// </summary>
        public static LicenceServer Start(int port)
        {
            var server = new LicenceServer(port);
            new Thread(server.acceptLoop) { IsBackground = true }.Start();
            return server;
        }

        private LicenceServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    if (!handshake(stream)) return;
                    sendFrame(stream, 1, Encoding.UTF8.GetBytes("true"));

                    var message = new MemoryStream();
                    while (true)
                    {
                        int head = stream.ReadByte(), len = stream.ReadByte();
                        if (head < 0 || len < 0) return;
                        bool fin = (head & 0x80) != 0;
                        int opcode = head & 0x0F;
                        long length = len & 0x7F;
                        if (length == 126) length = (long)readNumber(stream, 2);
                        else if (length == 127) length = (long)readNumber(stream, 8);
                        byte[] mask = (len & 0x80) != 0 ? readExactly(stream, 4) : null;
                        byte[] payload = readExactly(stream, (int)length);
                        for (int i = 0; mask != null && i < payload.Length; i++) payload[i] ^= mask[i % 4];

                        switch (opcode)
                        {
                            case 8:     //關閉
                                sendFrame(stream, 8, payload);
                                return;
                            case 9:     //ping
                                sendFrame(stream, 10, payload);
                                break;
                            case 0:
                            case 1:
                                message.Write(payload, 0, payload.Length);
                                if (fin)
                                {
                                    answer(stream, Encoding.UTF8.GetString(message.ToArray()));
                                    message.SetLength(0);
                                }
                                break;
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// A Certificate message gets the refusal; anything else is only written to the console.
        /// </summary>
        private void answer(Stream stream, string text)
        {
            Console.WriteLine("licence server stand-in received: {0}", text);
            string executeItem = null;
            try
            {
                executeItem = (string)JObject.Parse(text)["ExecuteItem"];
            }
            catch (JsonException) { }

            if (executeItem == "Certificate")
            {
                var refuse = new JObject
                {
                    ["ExecuteItem"] = "InitalPlatform",
                    ["jnInitalPlatform"] = new JObject { ["Pass"] = false, ["CertificateStatus"] = RefusedStatus, ["DueDate"] = string.Empty }
                };
                sendFrame(stream, 1, Encoding.UTF8.GetBytes(refuse.ToString(Formatting.None)));
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers 101 with the accept key of RFC 6455.
        /// </summary>
        private static bool handshake(Stream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) return false;
                request.Append((char)b);
            }

            string key = null;
            // Only the Sec-WebSocket-Key line is looked at; the method, Upgrade and
            // Sec-WebSocket-Version headers that RFC 6455 has a server verify are not checked.
            foreach (var line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            }
            if (key == null) return false;

            string accept;
            using (var sha = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        private static void sendFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
            }
            frame.Write(payload, 0, payload.Length);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        private static ulong readNumber(Stream stream, int count)
        {
            ulong value = 0;
            foreach (var b in readExactly(stream, count)) value = (value << 8) | b;
            return value;
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("connection closed");
                read += n;
            }
            return buffer;
        }
    }
}
