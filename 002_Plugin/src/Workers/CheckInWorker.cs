/*
 * Attaches loyalty users to open orders, using a value scanned at check-in and stored in the
 * order's external data. On each run, Elapsed picks orders that are not yet at the bill stage,
 * have items, and do not contain the product with the reserved SKU. TryCheckInByOrderExternalData
 * then reads the scanned value, decides whether it is a card or a phone, looks the user up and
 * adds that user to the order. After a successful add, the external-data key is deleted, which
 * keeps the order from being processed again. Services come from the Autofac lifetime scope, and
 * the config field follows pushed changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Awesome.Worker.Base;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Exceptions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Security;
using Clients.SailPlay;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Common;

namespace Plugin.App.Workers
{
    [Precreation]
    public class CheckInWorker : BaseWorker, Plugin.Sdk.Interfaces.IWorker
    {
        #region Field

        private SailPlayPluginConfig _config;
        private readonly ILifetimeScope _lifetimeScope;
        private readonly ICredentials _credentials;
        /// <summary>
        /// External-data key under which the scanned check-in value is read and later deleted.
        /// </summary>
        private readonly string _checkInScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";
        private readonly IValidateService _validateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// SKU whose presence in an order excludes that order from check-in processing.
        /// </summary>
        private readonly string _artickle = "13579024680135790123";

        #endregion

        #region Property
        /// <summary>
        /// Resolved from the scope on each access rather than cached in the constructor.
        /// </summary>
        private Resto.Front.Api.IOperationService OperationService => _lifetimeScope.Resolve<Resto.Front.Api.IOperationService>();
       
        #endregion

        #region .ctor

        /// <summary>
        /// CheckInWorker
        /// </summary>
        public CheckInWorker(ILifetimeScope scope)
            : base("SendOrdersWorker", 10.Seconds(), scope.Resolve<Serilog.ILogger>())
        {
            _lifetimeScope = scope;
            _credentials = scope.Resolve<ICredentials>();
            _sailPlayBasketService = scope.Resolve<ISailPlayBasketService>();
            _validateService = scope.Resolve<IValidateService>();
            _sailPlayUserService = scope.Resolve<ISailPlayUserService>();
            _orderUserService = scope.Resolve<IOrderUserService>();

            _configurationService = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _config = _configurationService.Get();

            _configurationService.Changed.Subscribe(item =>
            {
                _config = item;
            });


            Start();
        }

        #endregion

        #region override

        /// <inheritdoc/>
        public override void Elapsed()
        {
            try
            {
                if(_config.PluginDisabled)

                        return;

                
                    // Orders with null Items are filtered out before GetProducts runs on them, and
                    // GetProducts is given the basket sending settings, so the SKU check sees
                    // products as built for sending.
                    var ordersList = OperationService.GetOrders(false, true)
                       .Where(o => o.Status < OrderStatus.Bill)
                       .Where(o=>o.Items!=null)
                       .Where(o=>!o.Items.GetProducts(_sailPlayBasketService.GetSendingSettings(), null).Any(p=>p.Sku==_artickle)).ToList();
                    TryCheckInByOrderExternalData(ordersList);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        #endregion

        #region private

        private bool TryCheckInByOrderExternalData(IEnumerable<IOrder> orders)
        {
            var ordersUpdated = false;
            try
            {
                foreach (var order in orders)
                {
                    // Each order is re-read by Id before its external data is queried.
                    var orderDetal = OperationService.GetOrderById(order.Id);
                    var key = OperationService.TryGetOrderExternalDataByKey(orderDetal, _checkInScannedValueKey);

                  
                        if (!string.IsNullOrEmpty(key))
                        {
                            UserData userData;
                            CheckInType checkInType;
                            // Card is tried before phone, so a value accepted by both validators
                            // is treated as a card number; a value accepted by neither skips the
                            // order and leaves its key in place.
                            if (CardValidate(key))
                            {
                                userData = _sailPlayUserService.GetUserData(key, 10, 0);
                                checkInType = CheckInType.Card;
                            }
                            else if (PhoneValidate(key))
                            {
                                userData = _sailPlayUserService.GetUserDataByPhone(key, 10, 0);
                                checkInType = CheckInType.Phone;
                            }
                            else continue;

                            if (userData != null && userData != null &&
                                userData.Status == ResponceStatus.Ok)
                            {
                                // When the found user differs from the one already on the order,
                                // the user is added and the order is re-read, so the key deletion
                                // works on the order as changed by AddUser. When they are equal,
                                // the key is kept and the order is looked up again on the next
                                // run.
                                if (userData != _orderUserService.GetUserData(orderDetal))
                                {
                                    _orderUserService.AddUser(orderDetal, userData, checkInType, OperationService, false);
                                    orderDetal = OperationService.GetOrderById(orderDetal.Id);
                                    OperationService.DeleteOrderExternalData(_checkInScannedValueKey, orderDetal, _credentials);

                                }

                                // Set for any lookup with status Ok, even when the user was
                                // already attached.
                                ordersUpdated = true;
                            }
                        }
                   
                }
            }
            catch (Exception ex)
            {
                // A failure on one order ends processing for the rest of the list in this run,
                // because the try encloses the whole loop.
                Logger.Error(ex, ex.Message);
            }

            return ordersUpdated;
        }

       
        
        private bool PhoneValidate(string phoneNumber)
        {
            return _validateService.Phone(phoneNumber);
        }

        private bool CardValidate(string cardNumber)
        {
            return _validateService.Card(cardNumber);
        }

        #endregion
    }
}
