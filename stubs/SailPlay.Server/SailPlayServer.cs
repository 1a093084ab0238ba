// Stand-in for the SailPlay cloud API (sailplay.ru): HTTP front of SailPlayStore on HttpListener, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SailPlay.Server
{
    public sealed class SailPlayServer : IDisposable
    {
        private readonly SailPlayStore _store;
        private HttpListener _listener;

        public string Url { get; private set; }

        public SailPlayServer(string seedPath = null)
        {
            seedPath ??= Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "seed.json");
            _store = new SailPlayStore(JsonConvert.DeserializeObject<JObject>(File.ReadAllText(seedPath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
        }

        public void Start(int port)
        {
            // Only the loopback address is bound, over plain HTTP, so only callers on this machine
            // reach it, unlike the public SailPlay API, which is reached over HTTPS from anywhere
            // on the internet.
            Url = $"http://127.0.0.1:{port}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) when (!listener.IsListening) { }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true, Name = "SailPlay stand-in" }.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener == null) return;
            listener.Stop();
            listener.Close();
        }

        public void Dispose() => Stop();

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JObject answer;
            try
            {
                var request = context.Request;
                var args = new Dictionary<string, string>(StringComparer.Ordinal);
                ParseForm(request.Url.Query.TrimStart('?'), args);
                if (request.HasEntityBody)
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        ParseForm(reader.ReadToEnd(), args);
                answer = _store.Handle(request.Url.AbsolutePath.Trim('/'), args);
                if (answer == null)
                {
                    status = 404;
                    answer = SailPlayStore.Error("Unknown method " + request.Url.AbsolutePath);
                }
            }
            catch (Exception exception)
            {
                status = 500;
                answer = SailPlayStore.Error(exception.Message);
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { } // the caller went away
        }

        private static void ParseForm(string text, IDictionary<string, string> args)
        {
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                args[Decode(at < 0 ? pair : pair.Substring(0, at))] = at < 0 ? "" : Decode(pair.Substring(at + 1));
            }
        }
    }
}
