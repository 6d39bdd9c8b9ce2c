// Stand-in for the Open-Meteo web service (geocoding-api.open-meteo.com/v1/search and
// api.open-meteo.com/v1/forecast), which these machines cannot reach: a small HTTP server on 127.0.0.1
// that answers the two requests in the service's JSON shape, from cities.csv (the places the search
// knows) and observations.csv (the current weather at each; the forecast answers for the city nearest
// the latitude and longitude asked). The engine stand-in's UnityWebRequest sends the plug-in's requests
// here when NATURAL_WEATHER_WEB=127.0.0.1:<port>. Usable in-process (Start/Stop) or as a program (Main).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WeatherServer
{
    public sealed class Server
    {
        sealed class Place { public int Id; public string Name, Country; public double Lat, Lon; public Dictionary<string, double> Now; }
        sealed class Bad : Exception { public readonly int Status; public Bad(int status, string reason) : base(reason) { Status = status; } }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly List<Place> places = new List<Place>();
        readonly List<string> fields = new List<string>();   // the observed fields, as the data file names them
        TcpListener listener;
        Thread loop;

        public int Port { get; private set; }
        public TextWriter Log;   // when set, one line per request answered

        public Server()
        {
            foreach (string[] f in Rows("cities.csv"))
                places.Add(new Place { Id = places.Count + 1, Name = f[0], Country = f[1], Lat = double.Parse(f[2], Inv), Lon = double.Parse(f[3], Inv) });
            List<string[]> obs = Rows("observations.csv");
            for (int i = 1; i < obs[0].Length; i++) fields.Add(obs[0][i]);
            foreach (string[] f in obs.GetRange(1, obs.Count - 1))
            {
                Place p = places.Find(c => c.Name == f[0]);
                if (p == null) continue;
                p.Now = new Dictionary<string, double>();
                for (int i = 1; i < f.Length; i++) p.Now[obs[0][i]] = double.Parse(f[i], Inv);
            }
        }

        // Listens on 127.0.0.1:port (0 picks a free port) until Stop; gives the port. One thread of its
        // own answers one request at a time, with blocking calls only, so a busy thread pool in the same
        // process (the game's) cannot hold it up.
        public int Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // The same port again at once, past the closed connections still waiting out their time.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener l = listener;
            loop = new Thread(() => Serve(l)) { IsBackground = true, Name = "weather server" };
            loop.Start();
            return Port;
        }

        public void Stop()
        {
            if (listener == null) return;
            listener.Stop();
            loop.Join(5000);
            listener = null;
        }

        void Serve(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = l.AcceptTcpClient(); }
                catch (Exception) { return; }   // stopped
                try { using (client) Answer(client); }
                catch (Exception) { }   // the client went away
            }
        }

        // One HTTP/1.1 request (its line and headers; a GET has no body) and its answer; then the connection closes.
        void Answer(TcpClient client)
        {
            client.ReceiveTimeout = client.SendTimeout = 5000;
            NetworkStream net = client.GetStream();
            var reader = new StreamReader(net, Encoding.ASCII, false, 1024, true);
            string[] line = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            string target = line.Length == 3 ? line[1] : "/";
            int mark = target.IndexOf('?');
            string path = mark < 0 ? target : target.Substring(0, mark), query = mark < 0 ? "" : target.Substring(mark + 1);
            int status = 200;
            string body;
            try
            {
                if (line.Length != 3 || !line[2].StartsWith("HTTP/")) throw new Bad(400, "Bad Request");
                if (line[0] != "GET") throw new Bad(405, "Only GET is served");
                Dictionary<string, string> q = Query(query);
                if (path == "/v1/search") body = Search(q);
                else if (path == "/v1/forecast") body = Forecast(q);
                else throw new Bad(404, "Not Found: " + path);
            }
            catch (Bad b) { status = b.Status; body = "{\"error\":true,\"reason\":\"" + Esc(b.Message) + "\"}"; }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Method Not Allowed";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\n"
                + "Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            net.Write(head, 0, head.Length);
            net.Write(bytes, 0, bytes.Length);
            Log?.WriteLine(status + " " + target);
        }

        // The geocoding search: the city named exactly (case and accents aside) first, then those whose name begins so.
        string Search(Dictionary<string, string> q)
        {
            string name = Plain(Need(q, "name").Trim());
            int count = 10;
            if (q.TryGetValue("count", out string c) && (!int.TryParse(c, NumberStyles.None, Inv, out count) || count < 1 || count > 100))
                throw new Bad(400, "Parameter 'count' must be a number from 1 to 100");
            if (q.TryGetValue("format", out string format) && format != "json") throw new Bad(400, "Only format=json is served");
            var found = new List<Place>();
            if (name.Length >= 2)
            {
                found.AddRange(places.FindAll(p => string.Equals(Plain(p.Name), name, StringComparison.OrdinalIgnoreCase)));
                found.AddRange(places.FindAll(p => !found.Contains(p) && Plain(p.Name).StartsWith(name, StringComparison.OrdinalIgnoreCase)));
            }
            var sb = new StringBuilder("{");
            if (found.Count > 0)
            {
                sb.Append("\"results\":[");
                for (int i = 0; i < Math.Min(count, found.Count); i++)
                {
                    Place p = found[i];
                    sb.Append(i > 0 ? "," : "").Append("{\"id\":").Append(p.Id).Append(",\"name\":\"").Append(Esc(p.Name))
                      .Append("\",\"latitude\":").Append(N(p.Lat)).Append(",\"longitude\":").Append(N(p.Lon))
                      .Append(",\"country\":\"").Append(Esc(p.Country)).Append("\"}");
                }
                sb.Append("],");
            }
            return sb.Append("\"generationtime_ms\":0.1}").ToString();
        }

        // The current weather of the city nearest the point asked: the fields asked for, in the units asked for.
        string Forecast(Dictionary<string, string> q)
        {
            double lat = Degrees(q, "latitude", 90), lon = Degrees(q, "longitude", 180);
            string wind = Unit(q, "wind_speed_unit", "kmh", "ms", "mph", "kn");
            string temp = Unit(q, "temperature_unit", "celsius", "fahrenheit");
            string rain = Unit(q, "precipitation_unit", "mm", "inch");
            string zone = Unit(q, "timezone", "GMT", "UTC", "auto");
            if (zone == "auto") zone = "GMT";   // every place is answered in GMT here
            string[] asked = q.TryGetValue("current", out string cur) && cur.Length > 0 ? cur.Split(',') : new string[0];
            foreach (string f in asked)
                if (!fields.Contains(f)) throw new Bad(400, "Cannot initialize WeatherVariable from invalid String value " + f);

            Place near = null;
            double best = double.MaxValue;
            foreach (Place p in places)
            {
                double d = p.Now == null ? double.MaxValue : Distance(lat, lon, p.Lat, p.Lon);
                if (d < best) { best = d; near = p; }
            }
            var sb = new StringBuilder("{\"latitude\":").Append(N(lat)).Append(",\"longitude\":").Append(N(lon))
                .Append(",\"generationtime_ms\":0.1,\"utc_offset_seconds\":0,\"timezone\":\"").Append(zone)
                .Append("\",\"timezone_abbreviation\":\"").Append(zone).Append("\",\"elevation\":0");
            if (asked.Length > 0 && near != null)
            {
                DateTime now = DateTime.UtcNow;
                now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute / 15 * 15, 0, DateTimeKind.Utc);
                var units = new StringBuilder(",\"current_units\":{\"time\":\"iso8601\",\"interval\":\"seconds\"");
                var values = new StringBuilder(",\"current\":{\"time\":\"" + now.ToString("yyyy-MM-ddTHH:mm", Inv) + "\",\"interval\":900");
                foreach (string f in asked)
                {
                    string unit;
                    double v = Convert(f, near.Now[f], wind, temp, rain, out unit);
                    units.Append(",\"").Append(f).Append("\":\"").Append(unit).Append('"');
                    values.Append(",\"").Append(f).Append("\":").Append(N(Math.Round(v, 2)));
                }
                sb.Append(units).Append('}').Append(values).Append('}');
            }
            return sb.Append('}').ToString();
        }

        // A value from the data file's base units (°C, mm, cm of snow, m/s) into those asked for.
        static double Convert(string field, double v, string wind, string temp, string rain, out string unit)
        {
            if (field.StartsWith("temperature"))
            {
                unit = temp == "fahrenheit" ? "°F" : "°C";
                return temp == "fahrenheit" ? v * 9 / 5 + 32 : v;
            }
            if (field == "snowfall") { unit = rain == "inch" ? "inch" : "cm"; return rain == "inch" ? v / 2.54 : v; }
            if (field == "precipitation") { unit = rain == "inch" ? "inch" : "mm"; return rain == "inch" ? v / 25.4 : v; }
            if (field.StartsWith("wind_speed") || field.StartsWith("wind_gusts"))
            {
                switch (wind)
                {
                    case "ms": unit = "m/s"; return v;
                    case "mph": unit = "mp/h"; return v * 3600 / 1609.344;
                    case "kn": unit = "kn"; return v * 3600 / 1852;
                    default: unit = "km/h"; return v * 3.6;
                }
            }
            unit = field == "weather_code" ? "wmo code" : field.StartsWith("cloud_cover") ? "%" : field.Contains("direction") ? "°" : "";
            return v;
        }

        static string Need(Dictionary<string, string> q, string key)
        {
            if (!q.TryGetValue(key, out string v) || v.Length == 0) throw new Bad(400, "Parameter '" + key + "' is missing");
            return v;
        }

        static double Degrees(Dictionary<string, string> q, string key, double limit)
        {
            string s = Need(q, key);
            if (!double.TryParse(s, NumberStyles.Float, Inv, out double v) || Math.Abs(v) > limit)
                throw new Bad(400, "Parameter '" + key + "' must be a number from -" + limit + " to " + limit + ". Given: " + s);
            return v;
        }

        // The value of a unit parameter, the first choice when it is not given.
        static string Unit(Dictionary<string, string> q, string key, params string[] choices)
        {
            if (!q.TryGetValue(key, out string v)) return choices[0];
            if (Array.IndexOf(choices, v) < 0) throw new Bad(400, "Parameter '" + key + "' must be one of " + string.Join(", ", choices));
            return v;
        }

        // Metres along the surface of a sphere the size of the Earth.
        static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, a = Math.Sin((lat2 - lat1) * r / 2), b = Math.Sin((lon2 - lon1) * r / 2);
            double h = a * a + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * b * b;
            return 2 * 6371e3 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        static Dictionary<string, string> Query(string query)
        {
            var q = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                string k = i < 0 ? pair : pair.Substring(0, i), v = i < 0 ? "" : pair.Substring(i + 1);
                q[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return q;
        }

        // The data file's rows, split at commas; blank lines and lines starting with '#' left out.
        static List<string[]> Rows(string file)
        {
            var rows = new List<string[]>();
            using (Stream s = typeof(Server).Assembly.GetManifestResourceStream(file))
            using (var r = new StreamReader(s, Encoding.UTF8))
                for (string line; (line = r.ReadLine()) != null;)
                    if (line.Trim().Length > 0 && !line.StartsWith("#")) rows.Add(line.Split(','));
            return rows;
        }

        // A name without its accents, so "Reykjavík" finds Reykjavik.
        static string Plain(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        static string N(double v) => Math.Round(v, 5).ToString("0.#####", Inv);
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    public static class Program
    {
        // WeatherServer [port]: serves on 127.0.0.1:port (8077 when not given) until Ctrl+C.
        public static int Main(string[] args)
        {
            int port = 8077;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: WeatherServer [port]   (default 8077)");
                return 2;
            }
            var server = new Server { Log = Console.Out };
            server.Start(port);
            Console.WriteLine("Weather server (stand-in for Open-Meteo) on http://127.0.0.1:" + port + "/ ; point the program at it with NATURAL_WEATHER_WEB=127.0.0.1:" + port);
            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; quit.Set(); };
            quit.Wait();
            server.Stop();
            return 0;
        }
    }
}
