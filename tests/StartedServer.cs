// Test helpers: the README's start, run in a temporary folder, and a client that talks to it over UDP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class StartedServer : IDisposable
{
    public readonly string Folder;
    public readonly StringBuilder Log = new StringBuilder();
    readonly Process process;

    public StartedServer(string folder = null, params string[] arguments)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("program-").FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        process = Process.Start(start);
        process.OutputDataReceived += (_, line) => { lock (Log) Log.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (Log) Log.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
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

    // A client that has passed the version handshake.
    public Client Connect()
    {
        var client = new Client();
        Assert.Equal(new byte[] { (byte)SendMessageType.SetVersionResponse, 1 }, client.Request(Client.Message(ReceiveMessageType.CheckVersion, 0)));
        return client;
    }

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    // Stops the server as Ctrl+C or SIGTERM would.
    public void Dispose()
    {
        if (!process.HasExited)
            kill(process.Id, 15);
        Assert.True(process.WaitForExit(10000), "the server did not stop on SIGTERM");
    }
}

public sealed class Client : IDisposable
{
    readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

    public Client(int timeout = 3000)
    {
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
                case Enum value: bytes.Add(Convert.ToByte(value)); break;
                case byte value: bytes.Add(value); break;
                case int value: bytes.AddRange(BitConverter.GetBytes(value)); break;
                case long value: bytes.AddRange(BitConverter.GetBytes(value)); break;
                case string value:
                    bytes.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value)));
                    bytes.AddRange(Encoding.UTF8.GetBytes(value));
                    break;
                case byte[] value: bytes.AddRange(value); break;
            }
        }
        return bytes.ToArray();
    }

    public void Send(byte[] datagram) => udp.Send(datagram, datagram.Length);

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

    // The next datagram, or null when none comes within the timeout.
    public byte[] ReceiveOrNull()
    {
        try
        {
            return Receive();
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
        {
            return null;
        }
    }

    public void Dispose() => udp.Dispose();
}
