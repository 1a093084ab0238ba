/*
 * Pushes the iiko product groups and products to the SailPlay basket as categories and products,
 * optionally under a top category named after the brand. It also provides the settings used to
 * build SKUs. UpdateBrandName stores the brand of the configured store department in the app
 * cache, and both GetSendingSettings and SendNomenclature read it from there. Each category or
 * product is sent only when its name and parent differ from the fingerprint cached after its last
 * successful send. Those fingerprints expire after a day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Menu;
using RestSharp;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Настройки отправки товаров и синхронизация номенклатуры iiko с товарной базой SailPlay
    /// </summary>
    public sealed class SailPlayBasketService : ISailPlayBasketService
    {
        /// <summary>
        /// Compared case-insensitively with the department attribute names.
        /// </summary>
        private const string BrandAttributeName = "brand";

        /// <summary>
        /// Сколько помнить отправленное: раз в сутки номенклатура уходит целиком
        /// </summary>
        private static readonly TimeSpan FingerprintLifetime = TimeSpan.FromDays(1);

        private readonly IBasketClient _basketClient;
        private readonly IOperationService _operationService;
        private readonly IAppCache _appCache;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;

        public SailPlayBasketService(IBasketClient basketClient, IOperationService operationService, IAppCache appCache,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger)
        {
            _basketClient = basketClient;
            _operationService = operationService;
            _appCache = appCache;
            _configurationService = configurationService;
            _logger = logger;
        }

        /// <inheritdoc />
        public void UpdateBrandName()
        {
            var response = _basketClient.GetDepartments();

            // A missing response, missing data or non-Ok status only logs and returns, so the
            // brand cached earlier stays in effect.
            if (response?.Data is not { Status: ResponceStatus.Ok })
            {
                _logger.WithoutSentry().Warning("Не удалось получить подразделения SailPlay для определения бренда: {ErMsg}",
                    response?.Data?.Message ?? response?.ErrorMessage);
                return;
            }

            // The department comes from the first SailPlay account of the remote configuration. If
            // no department matches, the brand is treated as absent.
            var departmentId = _configurationService.Get().FirstSailPlayAccount?.StoreDepartmentId;
            var brand = response.Data.Departments?
                .FirstOrDefault(item => item.Id == departmentId)?
                .Attributes?
                .FirstOrDefault(item => string.Equals(item.AttributeName, BrandAttributeName, StringComparison.OrdinalIgnoreCase))?
                .AttributeValue;

            // An empty or absent brand clears the cached one, so later sends have no brand
            // category and top-level items get no parent.
            if (string.IsNullOrWhiteSpace(brand))
            {
                _appCache.Remove(Constants.BrandKey);
                _logger.Information("Бренд для подразделения {Id} в SailPlay не задан", departmentId);
                return;
            }

            // Cached without expiry; only the next UpdateBrandName call replaces or removes it.
            _appCache.Add(Constants.BrandKey, brand, DateTimeOffset.MaxValue);
            _logger.Information("Бренд подразделения {Id} в SailPlay: {Brand}", departmentId, brand);
        }

        /// <inheritdoc />
        public ProductSendSettings GetSendingSettings()
        {
            // Built on every call, so it always reflects the current configuration and the current
            // cached brand.
            return new ProductSendSettings
            {
                SendingById = _configurationService.Get().SendNomenclatureById,
                Brand = _appCache.Get<string>(Constants.BrandKey)
            };
        }

        /// <inheritdoc />
        public void SendNomenclature()
        {
            var config = _configurationService.Get();

            if (config.PluginDisabled)
            {
                return;
            }

            var settings = GetSendingSettings();
            // Parallelism is never below 1; a configured 0 or a negative value gives 1.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, config.NomenclatureSyncMaxParallelism) };
            // A whitespace-only brand counts as none. Otherwise the brand string is both the name
            // and the SKU of the top category.
            var brandSku = string.IsNullOrWhiteSpace(settings.Brand) ? null : settings.Brand;
            int categories = 0, products = 0;

            if (brandSku is not null)
            {
                // The brand category is sent first so that root groups and products without a
                // group can reference it as their parent.
                SendCategory(settings.Brand, brandSku, null, ref categories);
            }

            // Родительские категории уходят раньше дочерних
            foreach (var level in _operationService.GetActiveProductGroups().GroupBy(GetDepth).OrderBy(level => level.Key))
            {
                // Groups are bucketed by depth and the buckets are sent in ascending order, so
                // each parent is sent before its children. Within one depth, groups are sent in
                // parallel, which is why the counter is incremented with Interlocked.
                Parallel.ForEach(level, options, group =>
                    SendCategory(group.Name, group.GetSku(settings), group.Parent?.GetSku(settings) ?? brandSku, ref categories));
            }

            // Products go only after all categories, so their parent category is already in the
            // basket. A product with no group is placed under the brand category, if one exists.
            Parallel.ForEach(_operationService.GetActiveProducts(), options, product =>
            {
                var sku = product.GetSku(settings);
                var categorySku = product.Parent?.GetSku(settings) ?? brandSku;

                if (SendIfChanged(Constants.SailPlayBasketProductFingerprintKeyPrefix, sku, product.Name, categorySku,
                        () => _basketClient.AddProduct(product.Name, sku, categorySku),
                        () => _basketClient.EditProduct(product.Name, sku, categorySku)))
                {
                    // Counts only items actually sent; unchanged items and failures are not
                    // counted.
                    Interlocked.Increment(ref products);
                }
            });

            _logger.Information("Синхронизация номенклатуры с SailPlay завершена, отправлено категорий: {Categories}, товаров: {Products}",
                categories, products);
        }

        /// <summary>
        /// Sends one category through the shared fingerprint check and atomically increments the
        /// caller's counter on success.
        /// </summary>
        private void SendCategory(string name, string sku, string parentSku, ref int sent)
        {
            if (SendIfChanged(Constants.SailPlayBasketCategoryFingerprintKeyPrefix, sku, name, parentSku,
                    () => _basketClient.AddCategory(name, sku, parentSku),
                    () => _basketClient.EditCategory(name, sku, parentSku)))
            {
                Interlocked.Increment(ref sent);
            }
        }

        /// <summary>
        /// Отправка, если с прошлой удачной отправки изменились название или родитель.
        /// Неизвестное ещё товарной базе добавляется, известное редактируется; при отказе пробуется другой способ.
        /// </summary>
        private bool SendIfChanged(string keyPrefix, string sku, string name, string parentSku,
            Func<RestResponse> add, Func<RestResponse> edit)
        {
            // An item without a SKU cannot be keyed and is skipped without counting.
            if (string.IsNullOrWhiteSpace(sku))
            {
                return false;
            }

            var key = keyPrefix + sku;
            // The fingerprint joins name and parent SKU, for example "Soup|12", or "Soup|" with no
            // parent. Renaming the item or moving it changes the fingerprint.
            var fingerprint = $"{name}|{parentSku}";
            var sent = _appCache.Get<string>(key);

            if (sent == fingerprint)
            {
                return false;
            }

            // With no cached fingerprint (never sent, or expired after a day), the code tries add
            // and falls back to edit if add is refused. With a cached one, it tries edit first and
            // falls back to add. Either way, an item that already exists or has vanished still
            // gets through.
            var success = sent is null
                ? IsOk(add()) || IsOk(edit())
                : IsOk(edit()) || IsOk(add());

            // Nothing is cached on failure, so the next sync tries this item again.
            if (!success)
            {
                _logger.WithoutSentry().Warning("Не удалось отправить в SailPlay {Key} ({Name})", key, name);
                return false;
            }

            // After the day passes, the fingerprint expires and the item is sent again even if
            // unchanged.
            _appCache.Add(key, fingerprint, DateTimeOffset.Now.Add(FingerprintLifetime));
            return true;
        }

        /// <summary>
        /// Success requires an HTTP success, a non-empty body and an Ok status in the JSON. A body
        /// that cannot be parsed counts as failure instead of throwing.
        /// </summary>
        private static bool IsOk(RestResponse response)
        {
            if (response is not { IsSuccessful: true } || string.IsNullOrWhiteSpace(response.Content))
            {
                return false;
            }

            try
            {
                return JsonConvert.DeserializeObject<BaseSailPlayResponceContent>(response.Content)?.Status == ResponceStatus.Ok;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Depth is the number of ancestors, so a root group is 0 and its child is 1. The walk
        /// stops at 100, so a cyclic parent chain cannot loop forever.
        /// </summary>
        private static int GetDepth(IProductGroup group)
        {
            var depth = 0;

            for (var parent = group.Parent; parent != null && depth < 100; parent = parent.Parent)
            {
                depth++;
            }

            return depth;
        }
    }
}
