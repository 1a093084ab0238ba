// Stand-in for the maker's terminal service SDK (TerminalService.Sdk): the terminal's device id, kept in a JSON file.
using System;
using System.IO;
using Plugin.Sdk.Helpers;
using Resto.Front.Api;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalServiceConfiguration
    {
        Guid DeviceGuid { get; }
    }
}

namespace TerminalService.Sdk.Services
{
    /// Reads the device id from "TerminalService.json" in the config folder, creating the file with a new id when it is missing.
    public class TerminalServiceConfiguration : ITerminalServiceConfiguration
    {
        public const string FileName = "TerminalService.json";

        private readonly Lazy<Guid> _deviceGuid;

        public TerminalServiceConfiguration(string configsDirectoryPath)
        {
            FilePath = Path.Combine(configsDirectoryPath, FileName);
            _deviceGuid = new Lazy<Guid>(ReadOrCreate);
        }

        public TerminalServiceConfiguration(IPluginIntegrationService integrationService)
            : this(integrationService.GetConfigsDirectoryPath())
        {
        }

        public string FilePath { get; }

        public Guid DeviceGuid => _deviceGuid.Value;

        private Guid ReadOrCreate()
        {
            if (JsonFileHelper.TryRead<Settings>(FilePath, out var settings) && settings.DeviceGuid != Guid.Empty)
            {
                return settings.DeviceGuid;
            }

            settings = new Settings { DeviceGuid = Guid.NewGuid() };
            JsonFileHelper.Write(FilePath, settings);
            return settings.DeviceGuid;
        }

        private sealed class Settings
        {
            public Guid DeviceGuid { get; set; }
        }
    }
}
