// Stand-in for the amplifier, which is not here: a small TCP server on 127.0.0.1 that speaks the
// amplifier's line protocol. It holds every register with a default, answers "GET ALL" with one
// "+register value" line per register, stores a valid "SET register value" and sends the new value
// to every connected client, and answers "#ERROR line" to anything else.
// Run: dotnet run --project stubs/Amplifier -- PORT   (port 0 takes a free one)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Amplifier : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, Func<string, bool>> _rules = new Dictionary<string, Func<string, bool>>();
        private readonly List<StreamWriter> _clients = new List<StreamWriter>();

        public Amplifier(int port)
        {
            define("POWER", "STANDBY", v => v == "ON" || v == "STANDBY");
            define("IDENTIFY", "0", range(0, 1));
            define("SIGNAL_IN", "NONE", v => v.Length > 0);
            define("SIGNAL_OUT", "NONE", v => v.Length > 0);
            foreach (string pair in new[] { "IN12", "IN34", "ZONEAB", "ZONECD" }) {
                define("STEREO." + pair, "0", range(0, 1));
            }
            define("MIX.COUNT", "2", range(0, 8));
            for (int i = 1; i <= 8; i++) {
                define("IN-" + i + ".SIGNAL", "0", range(0, 1));
                define("IN-" + i + ".CLIP", "0", range(0, 1));
                define("IN-" + i + ".VISIBLE", "1", range(0, 1));
            }
            for (int o = 1; o <= 4; o++) {
                define("OUT-" + o + ".SOURCE", o.ToString(), range(0, 8));
                define("OUT-" + o + ".GAIN", "-40", range(-80, 0));
                define("OUT-" + o + ".MUTE", "0", range(0, 1));
                define("OUT-" + o + ".DUCKING", "0", range(0, 3));
                define("OUT-" + o + ".SIGNAL", "0", range(0, 1));
            }
            for (int m = 1; m <= 8; m++) {
                for (int i = 1; i <= 8; i++) {
                    define("MIX-" + m + ".IN-" + i + ".GAIN", "-40", range(-80, 0));
                }
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public int Clients
        {
            get {
                lock (_values) {
                    return _clients.Count;
                }
            }
        }

        public static void Main(string[] args)
        {
            var amplifier = new Amplifier(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("Amplifier stand-in listening on 127.0.0.1:" + amplifier.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_values) {
                foreach (StreamWriter client in _clients) {
                    client.BaseStream.Dispose();
                }
            }
        }

        private void define(string name, string value, Func<string, bool> rule)
        {
            _values[name] = value;
            _rules[name] = rule;
        }

        private static Func<string, bool> range(int low, int high)
        {
            return v => {
                int n;
                return int.TryParse(v, out n) && n >= low && n <= high;
            };
        }

        private void accept()
        {
            try {
                while (true) {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            } catch (SocketException) {
                // The listener was stopped.
            }
        }

        private void serve(TcpClient client)
        {
            var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            lock (_values) {
                _clients.Add(writer);
            }
            try {
                var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null) {
                    take(writer, line);
                }
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            }
            lock (_values) {
                _clients.Remove(writer);
            }
            client.Dispose();
        }

        private void take(StreamWriter from, string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3);
            lock (_values) {
                if (line == "GET ALL") {
                    foreach (var register in _values) {
                        send(from, "+" + register.Key + " " + register.Value);
                    }
                } else if (words.Length == 3 && words[0] == "SET" && _rules.ContainsKey(words[1]) && _rules[words[1]](words[2])) {
                    _values[words[1]] = words[2];
                    foreach (StreamWriter client in _clients) {
                        send(client, "+" + words[1] + " " + words[2]);
                    }
                } else {
                    send(from, "#ERROR " + line);
                }
            }
        }

        private static void send(StreamWriter client, string line)
        {
            try {
                client.WriteLine(line);
            } catch (IOException) {
                // That client has gone; its own thread removes it.
            } catch (ObjectDisposedException) {
            }
        }
    }
}
