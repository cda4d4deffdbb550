// Stand-in for the relay server and for the helper at its other end, so that the agent can be
// tried and tested on one machine. It is no real relay: it serves one agent at a time and plays
// the helper from its standard input.
//   mono Relay.exe PORT    listens on ws://127.0.0.1:PORT/ws/agent; a new agent replaces the old one
// Lines marked "<" came from the agent, lines marked ">" went to it. Each line read from standard
// input is sent as it is ("view QWxp v1", "start QWxp v1", "mm 100 200", "stop"), except
// "send PATH", which offers that file to the agent. The latest screen frame is kept in frame.jpg
// and files from the agent in received/, both in the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

static class Relay
{
    /// <summary>
    /// 48 KiB becomes 65,536 Base64 characters, under the agent's limit of 100,000 a message.
    /// </summary>
    const int FileChunk = 48 * 1024;
    static readonly object sendLock = new object();
    static readonly Random random = new Random();
    static WebSocket agent;
    /// <summary>
    /// Files offered to the agent with "send", by id, until it answers fok.
    /// </summary>
    static readonly Dictionary<string, string> offered = new Dictionary<string, string>();
    static readonly Dictionary<string, string> arrivingNames = new Dictionary<string, string>();
    static readonly Dictionary<string, MemoryStream> arriving = new Dictionary<string, MemoryStream>();

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        // A relay started again on the same port does not wait for the old connections to time out.
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Console.WriteLine("listening on ws://127.0.0.1:" + args[0] + "/ws/agent");
        new Thread(ReadCommands) { IsBackground = true }.Start();
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.StartsWith("send ")) Offer(line.Substring(5));
            else Send(line);
        }
    }

    static void Serve(TcpClient tcp)
    {
        NetworkStream stream = tcp.GetStream();
        string request = ReadLine(stream), key = null, header;
        while ((header = ReadLine(stream)) != "")
            if (header.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = header.Substring(18).Trim();
        if (key == null || !request.StartsWith("GET /ws/agent "))
        {
            Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
            tcp.Close();
            return;
        }
        string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        WebSocket ws = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        WebSocket old = Interlocked.Exchange(ref agent, ws);
        if (old != null) old.Abort();
        Console.WriteLine("agent connected");
        try { Receive(ws); }
        catch (Exception e) { Console.WriteLine("! " + e.GetBaseException().Message); }
        Console.WriteLine("agent gone");
        tcp.Close();
    }

    // Byte by byte, so that nothing after the HTTP headers is taken from the WebSocket.
    static string ReadLine(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        int c;
        while ((c = stream.ReadByte()) >= 0 && c != '\n')
            if (c != '\r') line.Append((char)c);
        return line.ToString();
    }

    static void Write(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    static void Receive(WebSocket ws)
    {
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            MemoryStream message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                File.WriteAllBytes("frame.jpg", message.ToArray());
                Console.WriteLine("< frame " + message.Length + " bytes");
                Send("ack");
            }
            else OnText(Encoding.UTF8.GetString(message.ToArray()));
        }
    }

    static void OnText(string line)
    {
        Console.WriteLine("< " + line);
        string[] p = line.Split(' ');
        if (p[0] == "hello") Send("code " + random.Next(1000000000).ToString("D9"));
        else if (p[0] == "fb" && p.Length == 4)
        {
            arrivingNames[p[1]] = Encoding.UTF8.GetString(Convert.FromBase64String(p[3]));
            arriving[p[1]] = new MemoryStream();
            Send("fok " + p[1]);
        }
        else if (p[0] == "fc" && p.Length == 3 && arriving.ContainsKey(p[1]))
        {
            byte[] data = Convert.FromBase64String(p[2]);
            arriving[p[1]].Write(data, 0, data.Length);
            Send("fack " + p[1]);
        }
        else if (p[0] == "fe" && p.Length == 2 && arriving.ContainsKey(p[1]))
        {
            Directory.CreateDirectory("received");
            string path = Path.GetFullPath(Path.Combine("received", Path.GetFileName(arrivingNames[p[1]].Replace('\\', '/'))));
            File.WriteAllBytes(path, arriving[p[1]].ToArray());
            arriving.Remove(p[1]);
            Console.WriteLine("saved " + path);
            Send("fdone " + p[1]);
        }
        else if (p[0] == "fok" && p.Length == 2)
        {
            string path;
            lock (offered)
            {
                if (!offered.TryGetValue(p[1], out path)) return;
                offered.Remove(p[1]);
            }
            new Thread(() => SendChunks(p[1], path)) { IsBackground = true }.Start();
        }
    }

    static void Offer(string path)
    {
        if (!File.Exists(path))
        {
            Console.WriteLine("! no such file: " + path);
            return;
        }
        string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        lock (offered) offered[id] = path;
        Send("fb " + id + " " + new FileInfo(path).Length + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFileName(path))));
    }

    static void SendChunks(string id, string path)
    {
        using (FileStream file = File.OpenRead(path))
        {
            byte[] chunk = new byte[FileChunk];
            int n;
            while ((n = file.Read(chunk, 0, chunk.Length)) > 0) Send("fc " + id + " " + Convert.ToBase64String(chunk, 0, n));
        }
        Send("fe " + id);
    }

    static void Send(string line)
    {
        Console.WriteLine("> " + line);
        WebSocket ws = agent;
        if (ws == null || ws.State != WebSocketState.Open)
        {
            Console.WriteLine("! no agent to send to");
            return;
        }
        lock (sendLock)
        {
            try { ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(line)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
            catch (Exception e) { Console.WriteLine("! " + e.GetBaseException().Message); }
        }
    }
}
