// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Services): the plug-in's configuration kept as a JSON file in its config folder.
using System;
using System.IO;
using System.Reactive.Subjects;
using Plugin.Sdk.Helpers;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services
{
    public class RemoteConfigurationService<T>
        where T : class, new()
    {
        private readonly object _sync = new object();
        private readonly Subject<T> _changed = new Subject<T>();
        private readonly ILogger _logger;
        private T _current;

        /// <param name="path">the config folder (the file is "{T}.json" in it)</param>
        public RemoteConfigurationService(string path, ILogger logger)
        {
            FilePath = Path.Combine(path, typeof(T).Name + ".json");
            _logger = logger ?? Log.Logger;
        }

        public RemoteConfigurationService(IPluginIntegrationService integrationService, ILogger logger)
            : this(integrationService.GetConfigsDirectoryPath(), logger)
        {
        }

        public string FilePath { get; }

        /// The saved configuration after each Save.
        public IObservable<T> Changed => _changed;

        /// The configuration in use (read from the file once).
        public T Get()
        {
            lock (_sync)
            {
                return _current ??= Load();
            }
        }

        /// A fresh copy read from the file; a missing file is created with the defaults, a broken one gives the defaults.
        public T Load()
        {
            lock (_sync)
            {
                try
                {
                    if (JsonFileHelper.TryRead<T>(FilePath, out var config))
                    {
                        return config;
                    }

                    if (!File.Exists(FilePath))
                    {
                        JsonFileHelper.Write(FilePath, new T());
                        _logger.Information("Создана конфигурация по умолчанию {Path}", FilePath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Не удалось прочитать конфигурацию {Path}: {ErMsg}", FilePath, ex.Message);
                }

                return new T();
            }
        }

        public void Save(T config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            lock (_sync)
            {
                JsonFileHelper.Write(FilePath, config);
                _current = config;
            }

            _logger.Information("Конфигурация {Type} сохранена в {Path}", typeof(T).Name, FilePath);
            _changed.OnNext(config);
        }
    }
}
