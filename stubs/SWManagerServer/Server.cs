// Stand-in for the SWManager server (not in this project): plain HTTP on HttpListener with the
// login, the software files and the ASP.NET SignalR 2 long-polling transport for the hubs in
// Hubs.cs. It listens on localhost only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SWManagerServer
{
    public class Server
    {
        private const string SessionCookie = "SWSession";
        private readonly HttpListener _Listener = new HttpListener();
        private readonly Dictionary<string, Connection> _Connections = new Dictionary<string, Connection>();
        private readonly string _SoftwareDirectory;
        private readonly Hubs _Hubs;

        public Server(int port, string softwareDirectory, string dataFile)
        {
            _SoftwareDirectory = softwareDirectory;
            _Hubs = new Hubs(this, "http://localhost:" + port + "/software/", softwareDirectory, dataFile);
            _Listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public IEnumerable<Connection> Connections
        {
            get
            {
                lock (_Connections)
                {
                    return _Connections.Values.ToList();
                }
            }
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(() =>
            {
                while (_Listener.IsListening)
                {
                    try
                    {
                        var context = _Listener.GetContext();
                        new Thread(() => Handle(context)) { IsBackground = true }.Start();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            foreach (var connection in Connections)
                connection.Close();
            _Listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                var file = path.StartsWith("/software/") ? Path.Combine(_SoftwareDirectory, path.Substring("/software/".Length)) : null;
                byte[] body = null;
                if (path == "/Account/Login")
                    body = Text(Login(context));
                else if (path.StartsWith("/signalr/"))
                    body = Text(SignalR(context.Request, path.Substring("/signalr/".Length)));
                else if (File.Exists(file))
                    body = File.ReadAllBytes(file);

                if (body == null)
                    response.StatusCode = 404;
                body = body ?? new byte[0];
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                response.Abort();
            }
        }

        private static byte[] Text(string reply)
        {
            return reply == null ? null : Encoding.UTF8.GetBytes(reply);
        }

        /// <summary>
        /// The reply is the user's level, or None; a match sets the session cookie.
        /// </summary>
        private string Login(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(ReadBody(context.Request));
            var user = _Hubs.Login(form["UserName"], form["Password"]);
            if (user == null)
                return "None";
            var session = Guid.NewGuid().ToString("N");
            _Hubs.AddSession(session, user.Id);
            context.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + session + "; Path=/; HttpOnly");
            return user.UserLevel.ToString();
        }

        private string SignalR(HttpListenerRequest request, string action)
        {
            if (action == "negotiate")
            {
                var connection = new Connection(_Hubs.SessionUser(request.Cookies[SessionCookie]?.Value));
                lock (_Connections)
                {
                    _Connections[connection.Token] = connection;
                }
                return "{\"Url\":\"/signalr\",\"ConnectionToken\":\"" + connection.Token + "\",\"ConnectionId\":\"" + connection.Token +
                       "\",\"KeepAliveTimeout\":20.0,\"DisconnectTimeout\":30.0,\"ConnectionTimeout\":110.0,\"TryWebSockets\":false," +
                       "\"ProtocolVersion\":\"1.5\",\"TransportConnectTimeout\":5.0,\"LongPollDelay\":0.0}";
            }

            Connection caller;
            lock (_Connections)
            {
                // Only long polling is offered: the server-sent events try gets a 404.
                if (request.QueryString["transport"] != "longPolling" ||
                    !_Connections.TryGetValue(request.QueryString["connectionToken"] ?? string.Empty, out caller))
                    return null;
            }
            switch (action)
            {
                case "connect":
                    return "{\"C\":\"0\",\"S\":1,\"M\":[]}";
                case "start":
                    return "{\"Response\":\"started\"}";
                case "poll":
                case "reconnect":
                    return caller.Poll(request.QueryString["messageId"]);
                case "send":
                    return Send(caller, JObject.Parse(HttpUtility.ParseQueryString(ReadBody(request))["data"]));
                case "abort":
                    lock (_Connections)
                    {
                        _Connections.Remove(caller.Token);
                    }
                    caller.Close();
                    return string.Empty;
                default:
                    return null;
            }
        }

        private string Send(Connection caller, JObject invocation)
        {
            var reply = new JObject { ["I"] = invocation["I"] };
            try
            {
                var result = _Hubs.Invoke(caller, (string)invocation["H"], (string)invocation["M"], (JArray)invocation["A"]);
                if (result != null)
                    reply["R"] = JToken.FromObject(result);
            }
            catch (Exception exception)
            {
                // The exception's own message reaches the client, whereas SignalR by default sends
                // a general error text in its place unless detailed errors are enabled.
                reply["E"] = exception.Message;
            }
            return reply.ToString(Formatting.None);
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// One client's SignalR connection: the pushes it has not yet confirmed, handed out by its
    /// long polls.
    /// </summary>
    public class Connection
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(25);
        private readonly List<KeyValuePair<int, JToken>> _Messages = new List<KeyValuePair<int, JToken>>();
        private int _LastMessage;
        private int _PollVersion;
        private bool _Closed;

        public Connection(int? userId)
        {
            UserId = userId;
        }

        public string Token { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The signed-in user whose session cookie came with the negotiation.
        /// </summary>
        public int? UserId { get; }

        public void Push(string hub, string method, params object[] args)
        {
            lock (this)
            {
                _Messages.Add(new KeyValuePair<int, JToken>(++_LastMessage,
                    new JObject { ["H"] = hub, ["M"] = method, ["A"] = JArray.FromObject(args) }));
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Waits for a push and hands out one a reply, so that a push that the client cannot read
        /// does not take the ones after it along. A newer poll ends an older one.
        /// </summary>
        public string Poll(string messageId)
        {
            lock (this)
            {
                int received;
                int.TryParse(messageId, out received);
                _Messages.RemoveAll(m => m.Key <= received);
                var version = ++_PollVersion;
                Monitor.PulseAll(this);
                var until = DateTime.UtcNow + PollTimeout;
                TimeSpan left;
                while (_Messages.Count == 0 && !_Closed && version == _PollVersion && (left = until - DateTime.UtcNow) > TimeSpan.Zero)
                    Monitor.Wait(this, left);
                if (_Messages.Count == 0 || _Closed || version != _PollVersion)
                    return "{\"C\":\"" + received + "\",\"M\":[]}";
                // Only the oldest pending push goes out, with its id as "C" for the next poll to
                // confirm, unlike SignalR, which sends all buffered messages in one poll reply.
                return new JObject { ["C"] = _Messages[0].Key.ToString(), ["M"] = new JArray(_Messages[0].Value) }.ToString(Formatting.None);
            }
        }

        public void Close()
        {
            lock (this)
            {
                _Closed = true;
                Monitor.PulseAll(this);
            }
        }
    }
}
