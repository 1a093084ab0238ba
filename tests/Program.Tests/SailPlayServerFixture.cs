using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using SailPlay.Server;
using Serilog;
using Xunit;

namespace Program.Tests
{
    /// <summary>The SailPlay stand-in hosted in-process on a free 127.0.0.1 port, seeded from its seed.json.</summary>
    public sealed class SailPlayServerFixture : IDisposable
    {
        private static int _lastPhone;

        // Mono's thread pool starts with a thread a core and adds more slowly: the stand-in's handlers, the plug-in's workers and the
        // clients' blocking calls then waited on each other for seconds, past the requests' timeouts.
        static SailPlayServerFixture() => ThreadPool.SetMinThreads(64, 64);

        public SailPlayServer Server { get; } = new SailPlayServer();

        public JObject Seed { get; } = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SailPlayServer).Assembly.Location), "seed.json")));

        public string Url => Server.Url;

        public SailPlayServerFixture() => Server.Start(FreePort());

        /// <summary>The plug-in's settings for the seeded store department.</summary>
        public SailPlayConfig Config() => new SailPlayConfig
        {
            Server = Url,
            StoreDepartmentId = (string)Seed["department"]["id"],
            StoreDepartmentKey = (string)Seed["department"]["key"],
            PinCode = (string)Seed["department"]["pin_code"]
        };

        /// <summary>A phone number no test used before.</summary>
        public static string NewPhone() => "7900" + (1000000 + Interlocked.Increment(ref _lastPhone)).ToString();

        public static KeyValuePair<UserIdParam, object> ByPhone(string phone) => new KeyValuePair<UserIdParam, object>(UserIdParam.UserPhone, phone);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>All the library's clients over one login, with their own cache.</summary>
        public SailPlayClients Clients(SailPlayConfig config = null)
        {
            config ??= Config();
            return new SailPlayClients(() => config);
        }

        public void Dispose() => Server.Stop();
    }

    public sealed class SailPlayClients
    {
        public SailPlayClients(Func<SailPlayConfig> config)
        {
            var logger = new LoggerConfiguration().CreateLogger();
            var cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))); // not the process-wide default cache
            Login = new LoginClient(config, logger, cache);
            Users = new UserClient(Login, config, logger, cache);
            Purchases = new PurchaseClient(Login, config, logger, cache);
            Promocodes = new PromocodeClient(Login, config, logger, cache);
            Basket = new BasketClient(Login, config, logger, cache);
            Sender = new SenderClient(Login, config, logger, cache);
        }

        public LoginClient Login { get; }
        public UserClient Users { get; }
        public PurchaseClient Purchases { get; }
        public PromocodeClient Promocodes { get; }
        public BasketClient Basket { get; }
        public SenderClient Sender { get; }
    }

    [CollectionDefinition(Name)]
    public sealed class SailPlayServerCollection : ICollectionFixture<SailPlayServerFixture>
    {
        public const string Name = "SailPlay stand-in";
    }
}
