// Stand-in for the STAPL player service on the programmer's card, which runs the card's player on
// an image for the driver. It does not interpret STAPL: it listens on the loopback port that
// LinuxUtils calls, takes one "[RUNSTAPL,<args>,]" request a connection, checks that the player
// (/tmp/stapl, put there by OneTimeInit), the image and the asked action are there, answers the
// player's lines and "CMDDONE" in one write, and closes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StaplCard;

public sealed class StaplPlayerService : IDisposable {
    private const int Port = 50022;

    /// <summary>
    /// The player on the card; paths in requests are relative to the card's root.
    /// </summary>
    private const string PlayerPath = "/tmp/stapl";

    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);

    /// <summary>
    /// Starts listening at once and serves on a background thread until disposed.
    /// </summary>
    public StaplPlayerService() {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() {
        _listener.Stop();
    }

    private void Serve() {
        try {
            while (true) {
                using (TcpClient client = _listener.AcceptTcpClient()) {
                    NetworkStream stream = client.GetStream();
                    string request = ReadRequest(stream);
                    if (request != null) {
                        byte[] reply = Encoding.ASCII.GetBytes(Play(request) + "CMDDONE");
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
        } catch (SocketException) {
            // the listener was stopped
        } catch (ObjectDisposedException) {
        }
    }

    private static string ReadRequest(NetworkStream stream) {
        var request = new StringBuilder();
        byte[] buf = new byte[4096];
        while (!request.ToString().EndsWith(",]")) {
            int len = stream.Read(buf, 0, buf.Length);
            if (len <= 0) {
                return null;
            }
            request.Append(Encoding.ASCII.GetString(buf, 0, len));
        }
        return request.ToString();
    }

    /// <summary>
    /// Plays "[RUNSTAPL,... -a{action} {image},]" and gives the player's output lines.
    /// </summary>
    private static string Play(string request) {
        string[] parts = request.TrimStart('[').Split(',');
        if (parts[0] != "RUNSTAPL") {
            return Failure($"unknown command {parts[0]}", 1);
        }
        string[] words = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string action = words.FirstOrDefault(w => w.StartsWith("-a"))?.Substring(2);
        string image = "/" + words.LastOrDefault();

        if (!File.Exists(PlayerPath)) {
            return Failure($"no STAPL player at {PlayerPath}", 2);
        }
        if (!File.Exists(image)) {
            return Failure($"can't open {image}", 3);
        }
        bool hasAction = File.ReadLines(image).Select(line => line.Split(' '))
            .Any(items => items.Length > 1 && items[0] == "ACTION" && items[1] == action);
        if (action == null || !hasAction) {
            return Failure($"action {action} is not in {image}", 4);
        }
        return $"Action {action} of {image} done\nExit code = 0\n[SUCCESS]\n";
    }

    private static string Failure(string error, int exitCode) {
        return $"Error: {error}\nExit code = {exitCode}\n[FAILURE]\n";
    }
}
