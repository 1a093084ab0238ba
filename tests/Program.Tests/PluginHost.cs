using System;
using System.IO;
using Autofac;
using IikoFront;
using Newtonsoft.Json.Linq;
using Plugin;
using Plugin.Sdk.Wpf;
using Xunit;

namespace Program.Tests
{
    /// <summary>The iikoFront stand-in with the plug-in loaded from its assembly, as the host does, over the SailPlay stand-in.</summary>
    public sealed class PluginHost : IDisposable
    {
        private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "PluginHost-" + Guid.NewGuid().ToString("N"));

        public Host Host { get; }

        public StringWriter Output { get; } = new StringWriter();

        /// <param name="config">the plug-in's settings beside the SailPlay account, e.g. <c>{"PluginDisabled": true}</c>; its <c>FirstSailPlayAccount</c> changes the account's fields</param>
        public PluginHost(SailPlayServerFixture sailPlay, string config = "{}")
        {
            var settings = JObject.Parse(config);
            var account = JObject.FromObject(sailPlay.Config());
            account.Merge(settings["FirstSailPlayAccount"]);
            settings["FirstSailPlayAccount"] = account;
            var configDirectory = Directory.CreateDirectory(Path.Combine(_dataDirectory, "PluginConfigs", "Plugin")).FullName;
            File.WriteAllText(Path.Combine(configDirectory, "SailPlayPluginConfig.json"), settings.ToString());
            Host = new Host(_dataDirectory, TextWriter.Synchronized(Output));
            Host.LoadPlugin(typeof(SailPlayPlugin).Assembly.Location);
        }

        public T Resolve<T>() => PluginContext.Container.Resolve<T>();

        /// <summary>What the plug-in's log (Serilog's console sink) printed while <paramref name="action"/> ran.</summary>
        public static string ConsoleLog(Action action)
        {
            var log = new StringWriter();
            var writer = TextWriter.Synchronized(log); // locks on itself for every write
            var console = Console.Out;
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            lock (writer) // a write that took the writer before SetOut may still be running
                return log.ToString();
        }

        public void Dispose()
        {
            Host.Dispose();
            try { Directory.Delete(_dataDirectory, true); } catch (IOException) { }
        }
    }

    /// <summary>Plug-in tests run one at a time: the plug-in keeps its container in the SDK's static PluginContext.</summary>
    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<SailPlayServerFixture>
    {
        public const string Name = "Plug-in in the iikoFront stand-in";
    }
}
