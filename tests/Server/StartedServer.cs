// Test helpers: the README's start, run in a temporary folder, and a client that talks to it over UDP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every server takes UDP port 8565, so tests run one at a time.
/// </summary>
public sealed class StartedServer : IDisposable
{
    public readonly string Folder;
    public readonly StringBuilder Log = new StringBuilder();
    readonly Process process;
    readonly Process lookup;

    // The server, in the folder given or a new one, with the IP lookup stand-in answering from the table given.
    public StartedServer(string folder = null, string lookupTable = "127.0.0.1 DE")
    {
        // A folder that is given is reused, with its databases and PlayerPrefs.json, to restart a
        // server.
        Folder = folder ?? Directory.CreateTempSubdirectory("program-").FullName;
        File.WriteAllText(Path.Combine(Folder, "lookup.txt"), lookupTable);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string lookupAddress = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/json/";
        free.Stop();
        lookup = Run("IpLookup.dll", lookupAddress, "lookup.txt");
        SpinWait.SpinUntil(() => { lock (Log) return Log.ToString().Contains("IP lookup stand-in at"); }, 30000);
        process = Run("Start.dll", lookupAddress);
        // Probes with CheckVersion, waiting 500 ms each time, until the server answers. After 30
        // s, or once the server has exited, the SocketException is thrown.
        for (var started = Stopwatch.StartNew(); ; )
        {
            using var probe = new Client(500);
            try
            {
                probe.Request(Client.Message(ReceiveMessageType.CheckVersion, 0));
                return;
            }
            catch (SocketException) when (started.Elapsed < TimeSpan.FromSeconds(30) && !process.HasExited) { }
        }
    }

    Process Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        var started = Process.Start(start);
        // The handlers run on other threads, hence the lock.
        started.OutputDataReceived += (_, line) => { lock (Log) Log.AppendLine(line.Data); };
        started.ErrorDataReceived += (_, line) => { lock (Log) Log.AppendLine(line.Data); };
        started.BeginOutputReadLine();
        started.BeginErrorReadLine();
        return started;
    }

    // A client that has passed the version handshake.
    public Client Connect()
    {
        var client = new Client();
        // Version 0 is answered with 1.
        Assert.Equal(new byte[] { (byte)SendMessageType.SetVersionResponse, 1 }, client.Request(Client.Message(ReceiveMessageType.CheckVersion, 0)));
        return client;
    }

    // A client signed in as a new guest, and its account.
    public (Client, UserData) Guest()
    {
        var client = Connect();
        byte[] reply = client.Request(Client.Message(ReceiveMessageType.Login, ProviderType.Guest));
        Assert.Equal((byte)SendMessageType.Login, reply[0]);
        return (client, UserData.Deserialize(reply, 1));
    }

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    // Stops the server as Ctrl+C or SIGTERM would.
    public void Dispose()
    {
        // Signal 15 is SIGTERM, sent through libc.
        if (!process.HasExited)
            kill(process.Id, 15);
        lookup.Kill();
        // The server must stop within 10 s, saving what a restart reads.
        Assert.True(process.WaitForExit(10000), "the server did not stop on SIGTERM");
    }
}

public sealed class Client : IDisposable
{
    /// <summary>
    /// Each client has its own loopback port, so the server sees each one as a separate endpoint.
    /// </summary>
    readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

    public Client(int timeout = 5000)
    {
        // The receive timeout turns a missing answer into a SocketException instead of a hang.
        udp.Connect(IPAddress.Loopback, 8565);
        udp.Client.ReceiveTimeout = timeout;
    }

    // A datagram laid out as the server reads it: enums as one byte, strings behind their byte length.
    public static byte[] Message(params object[] parts)
    {
        var bytes = new List<byte>();
        foreach (object part in parts)
        {
            switch (part)
            {
                // Ints and longs go in machine byte order. A part of any other type, such as bool,
                // adds nothing.
                case Enum value: bytes.Add(Convert.ToByte(value)); break;
                case byte value: bytes.Add(value); break;
                case int value: bytes.AddRange(BitConverter.GetBytes(value)); break;
                case long value: bytes.AddRange(BitConverter.GetBytes(value)); break;
                case string value:
                    // The length is in bytes, so 'Ж' counts as 2.
                    bytes.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value)));
                    bytes.AddRange(Encoding.UTF8.GetBytes(value));
                    break;
                case byte[] value: bytes.AddRange(value); break;
            }
        }
        return bytes.ToArray();
    }

    public void Send(byte[] datagram) => udp.Send(datagram, datagram.Length);

    // An empty datagram: the server takes it as this client's disconnection.
    public void Disconnect() => Send(new byte[0]);

    public byte[] Receive()
    {
        IPEndPoint from = null;
        return udp.Receive(ref from);
    }

    public byte[] Request(byte[] datagram)
    {
        Send(datagram);
        return Receive();
    }

    // The next datagram, or null when none comes within the time given.
    public byte[] ReceiveOrNull(int milliseconds = 700)
    {
        int timeout = udp.Client.ReceiveTimeout;
        udp.Client.ReceiveTimeout = milliseconds;
        try
        {
            return Receive();
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
        {
            return null;
        }
        finally
        {
            // Restored, so later receives keep the client's own timeout.
            udp.Client.ReceiveTimeout = timeout;
        }
    }

    // A reply of the type given, read past its first byte.
    public static BinaryReader Reader(byte[] reply, SendMessageType type)
    {
        Assert.Equal((byte)type, reply[0]);
        return new BinaryReader(new MemoryStream(reply, 1, reply.Length - 1));
    }

    public static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));

    // GetUserInfo's answer: the online flag, the server name and the account.
    public UserData UserInfo(long id, out bool online, out string server)
    {
        var reader = Reader(Request(Message(ReceiveMessageType.GetUserInfo, id)), SendMessageType.GetUserInfo);
        online = reader.ReadBoolean();
        server = ReadString(reader);
        // The account is the DataSize bytes after the server name.
        return UserData.Deserialize(reader.ReadBytes(UserData.DataSize));
    }

    public void Dispose() => udp.Dispose();
}
