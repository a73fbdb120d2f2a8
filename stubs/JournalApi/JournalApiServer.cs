// Stand-in for the journal API that YJTradingJournal posts closed trades to, a server that can't
// be had here: an HTTP listener on 127.0.0.1 that takes each POSTed trade, keeps it, and answers
// 201 Created, or 400 for a body that is not a trade. RedirectHere points the journal's URL at it
// from the host side; nothing else is redirected.
namespace JournalApi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;

    public sealed class JournalApiServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Dictionary<string, object>> received = new List<Dictionary<string, object>>();

        public JournalApiServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port + "/api/bitacora";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        /// <summary>The posted bodies, as parsed JSON objects, in the order they arrived.</summary>
        public List<Dictionary<string, object>> Received
        {
            get { lock (received) return new List<Dictionary<string, object>>(received); }
        }

        /// <summary>Sends the requests that WebRequest.Create makes for that URL here.</summary>
        public void RedirectHere(string journalUrl)
        {
            WebRequest.RegisterPrefix(journalUrl, new Redirect(Url));
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (HttpListenerResponse response = context.Response)
                    response.StatusCode = Handle(context.Request);
            }
        }

        private int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST")
                return 405;
            if (request.Url.AbsolutePath != new Uri(Url).AbsolutePath)
                return 404;

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            Dictionary<string, object> trade;
            try
            {
                trade = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return 400;
            }
            if (trade == null || !(trade.ContainsKey("trade") && trade["trade"] is Dictionary<string, object>))
                return 400;

            lock (received)
                received.Add(trade);
            return 201;
        }

        private sealed class Redirect : IWebRequestCreate
        {
            private readonly string target;

            public Redirect(string target)
            {
                this.target = target;
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(target);
            }
        }
    }
}
