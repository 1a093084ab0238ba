/*
 * Unless the plugin is disabled in the remote configuration, each run asks the user service for
 * the tags of the Visible and Manual categories and logs their values. A thirty-minute period is
 * handed to BaseWorker. The configuration is read once in the constructor and then replaced
 * whenever the configuration service publishes a change, so Elapsed sees the latest published
 * value.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Resto.Front.Api;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Workers
{
    using Awesome.Worker.Base;
    using Clients.SailPlay.Enums;
    using Enums;
    using Models.SailPlay;
    using Interfaces;

    [Precreation]
    public class TagsWorker : BaseWorker, Plugin.Sdk.Interfaces.IWorker
    {
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private SailPlayPluginConfig _config;

        /// <summary>
        /// TagsWorker
        /// </summary>
        public TagsWorker(ISailPlayUserService sailPlayUserService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger)
            : base("TagsWorker", 30.Minutes(), logger)
        {
            _sailPlayUserService = sailPlayUserService;
            _configurationService = configurationService;
            _config = _configurationService.Get();
            // Replaces the whole config object on each change, so a new PluginDisabled value takes
            // effect at the next run without restarting the worker.
            _configurationService.Changed.Subscribe(item =>
            {
                _config = item;
            });

            Start();
        }

        /// <inheritdoc/>
        public override void Elapsed()
        {
            if (_config.PluginDisabled)
                return;
            foreach (var tagType in new[]{TagCategoryName.Visible, TagCategoryName.Manual})
            {
                // The fetched values are only logged, not kept here; a null result from the
                // service gives a null array in the log instead of an exception.
                var tags = _sailPlayUserService.GetCategoryTags(tagType, true)?.Select(x => x.TagValue)
                    .ToArray();
                Logger.Information("Updated list of category {CategoryName} tags: {Tags}", Enum.GetName(typeof(TagCategoryName), tagType), tags);
            }

        }
    }
}
