// Stand-in for the game's lobby chat server (aroom.php, blab.php, logout.php, MyIP.php, mirrorserver.txt),
// which is not rebuilt. A plain HttpListener on 127.0.0.1 that keeps the room's users and messages in memory.
// Start: dotnet run --project stubs/LobbyServer -- <port>   (the game's GUIQuabetix.servername is then
// "http://127.0.0.1:<port>/BilliardsRoom/"; any folder works, requests are told apart by their file name).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace LobbyServer
{
    public class Server
    {
        class User { public int id; public string name; public DateTime seen; }
        class Message { public int id; public int user; public string name; public string text; }

        // A user who stops polling (the game polls every 2 s) leaves the room after this long.
        static readonly TimeSpan DropAfter = TimeSpan.FromSeconds(30);

        HttpListener listener;
        Thread thread;
        readonly Dictionary<int, User> users = new Dictionary<int, User>();
        readonly List<Message> messages = new List<Message>();
        int lastId;
        int nextUser = 2; // id 1 is the one the game's login check polls under (and logs out as "00001")

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join();
        }

        void Run()
        {
            while (true) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                try { Handle(ctx); } catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; ctx.Response.Close(); }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var file = req.Url.AbsolutePath.Substring(req.Url.AbsolutePath.LastIndexOf('/') + 1);
            var query = HttpUtility.ParseQueryString(req.Url.Query);
            string reply;
            switch (file) {
                case "mirrorserver.txt":
                    reply = "127.0.0.1\n7777";
                    break;
                case "MyIP.php":
                    reply = req.RemoteEndPoint.Address.ToString();
                    break;
                case "aroom.php":
                    using (var body = new StreamReader(req.InputStream, Encoding.UTF8))
                        reply = Room(HttpUtility.ParseQueryString(body.ReadToEnd()));
                    break;
                case "blab.php":
                    // The page's 8th line hands the new user's id to the game; the user joins the room on its first poll.
                    reply = "<html>\n<head>\n<title>Room</title>\n<script type=\"text/javascript\">\nvar ajx_zone=0;\n"
                        + "var ajx_last=" + lastId + ";\nvar ajx_user=0;\najx_user=parseInt('" + (nextUser++).ToString("D5")
                        + "');\n</script>\n</head>\n<body></body>\n</html>\n";
                    break;
                case "logout.php":
                    users.Remove(Number(query["name"]));
                    reply = "";
                    break;
                case "login.php":
                    // The game scenes' Logout: the user of that name leaves.
                    foreach (var u in new List<User>(users.Values))
                        if (u.name.Substring(u.name.IndexOf('#') + 1) == query["blab_name"])
                            users.Remove(u.id);
                    reply = "";
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    reply = "Not found";
                    break;
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // One poll (or a send, with ajx_line): "LASTID^MSGS^USERS", each message "user*status#name*text",
        // each user "status#name*id", records joined by '|'.
        string Room(NameValueCollection form)
        {
            var now = DateTime.UtcNow;
            int id = Number(form["ajx_user"]);
            User me;
            if (!users.TryGetValue(id, out me))
                users[id] = me = new User { id = id };
            me.name = form["ajx_name"] ?? "";
            me.seen = now;
            foreach (var u in new List<User>(users.Values))
                if (now - u.seen > DropAfter)
                    users.Remove(u.id);

            var line = form["ajx_line"];
            if (!string.IsNullOrEmpty(line))
                messages.Add(new Message { id = ++lastId, user = id, name = me.name, text = line.Replace('|', ' ').Replace('^', ' ').Replace('\n', ' ').Replace('\r', ' ') });

            int last = Number(form["ajx_last"]);
            var msgs = new List<string>();
            foreach (var m in messages)
                if (m.id > last)
                    msgs.Add(m.user + "*" + m.name + "*" + m.text);
            var present = new List<string>();
            foreach (var u in users.Values)
                present.Add(u.name + "*" + u.id);
            return lastId + "^" + string.Join("|", msgs) + "^" + string.Join("|", present);
        }

        static int Number(string s)
        {
            int n;
            int.TryParse(s, out n);
            return n;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            var server = new Server();
            server.Start(port);
            Console.WriteLine("Lobby server stand-in on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
