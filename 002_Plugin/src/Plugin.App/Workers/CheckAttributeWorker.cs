/*
 * Makes sure the required purchase attributes exist in the purchase client. Each run fetches the
 * existing attributes and creates every required alias that no existing alias covers. The required
 * aliases are a fixed list built in the constructor, and a one-day period is handed to BaseWorker.
 */
using System;
using System.Threading;
using Awesome.Worker.Base;
using Clients.SailPlay.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Serilog;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Воркер для проверки наличния аттрибутов
    /// </summary>
    [Precreation]
    public class CheckAttributeWorker : BaseWorker, Plugin.Sdk.Interfaces.IWorker
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Aliases that must exist; matching against existing aliases is a lower-cased substring
        /// test, so casing here does not matter.
        /// </summary>
        private readonly List<string> _purchaseAttributes;
        private readonly IPurchaseClient _purchaseClient;

        /// <summary>
        /// Конструктор воркера проверки аттрибутов
        /// </summary>
        public CheckAttributeWorker(ILogger logger, IPurchaseClient purchaseClient)
            : base("CheckAttributeWorker", TimeSpan.FromDays(1), logger)
        {
            _purchaseClient = purchaseClient;
            _logger = logger;
            _purchaseAttributes = new List<string>()
            {
                "is_order_split",
                "child_orders"
            };
            // Start comes last, after every field that Elapsed reads has been assigned.
            Start();
        }
        /// <summary>
        /// Процесс проверки
        /// </summary>
        public override void Elapsed()
        {
            // Blocks the worker thread in two-second sleeps for as long as the client reference is
            // null.
            while (_purchaseClient is null)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            CheckPurchaseAttribute();
        }

        private void CheckPurchaseAttribute()
        { 
            var purchaseAttributesResponse = _purchaseClient?.GetPurchaseAttribute();

            // When the list request fails, nothing is created or logged in this run.
            if (purchaseAttributesResponse?.IsSuccessStatusCode == true)
            {
                foreach (string attribute in _purchaseAttributes)
                {
                    _logger?.Information($"Checking attribute {attribute}");

                    // An alias counts as present when any existing alias contains it, ignoring
                    // case: an existing "Is_Order_Split_Old" contains "is_order_split", so no new
                    // attribute is made.
                    if (!purchaseAttributesResponse.Data.Attributes.Any(q => q.Alias.ToLower().Contains(attribute.ToLower())))
                    {
                        var createAttributeResponse = _purchaseClient.CreatePurchaseAttribute(attribute);

                        if (createAttributeResponse.IsSuccessStatusCode)
                        {
                            _logger?.Information("[Success] Create purchase attribute: {@0}", createAttributeResponse.Data);
                        }
                        else
                        {
                            // Creation failures are logged at Information level with the exception
                            // attached, and the loop moves on to the next alias.
                            _logger?.Information(createAttributeResponse?.ErrorException, "[Error] Create purchase attribute in error: {0}", createAttributeResponse?.ErrorException?.Message);
                        }
                    }
                }

            }
        }
    }
}
