/*
 * Connects an order in the front terminal to the SailPlay loyalty service: it asks SailPlay what a
 * cart is worth (calc), holds the points a guest intends to spend, mirrors them into the order's
 * payments and finally sends the closed purchase. Calc answers are cached in LazyCache under a key
 * built from everything that changes the answer, and intended points are stored as order external
 * data under a key built from order id, client and total. Orders split into child orders are
 * handled by gathering all siblings through the split service, so calc and purchase always
 * describe the whole parent order. Payment edits re-read the order before each attempt and are
 * retried on EntityModifiedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using LazyCache;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using Polly;

namespace Plugin.App.Services.SailPlay
{
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        /// <summary>
        /// Every dependency below is resolved once in the constructor from the lifetime scope and
        /// held for the life of the service.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Holds calc answers, and also serves as the lock object for reads and writes of
        /// provisional points and for cache removal.
        /// </summary>
        private readonly IAppCache _appCache;

        private readonly ICredentials _credentials;

        private readonly IPromocodeClient _promocodeClient;
        
        private readonly IOrderPaymentService _paymentService;

        private readonly IOperationService _operationService;

        private readonly IPurchaseClient _purchaseClient;
        
        private readonly ISailPlayAttributesService _attributesService;

        private readonly IOrderPromocodeService _promocodeService;

        private readonly IOrderDiscountService _orderDiscountService;

        private readonly IExternalDataService _externalDataService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly ILifetimeScope _scope;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderSplitService _orderService;
        private readonly IOrderUserService _orderUserService;
        /// <summary>
        /// Supplies the plugin config; AddOrUpdatePayments checks it first to decide whether the
        /// order is handled at all.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// External-data key under which the latest maximum spendable points from calc is published
        /// for the order; it is the same for every order, with the order given separately to the
        /// external data service.
        /// </summary>
        private const string AvailablePointsKey = "MaxAvailablePointsForUser";
        
        /// <summary>
        /// Shared options for every external-data write made here, marking the stored values as
        /// public.
        /// </summary>
        private static readonly Sdk.Models.CacheOptions.ExternalDataCacheOptions _publicExternalData =
            new Sdk.Models.CacheOptions.ExternalDataCacheOptions { IsPublic = true };
        
        /// <summary>
        /// All services come from the given scope; the scope itself is kept so logging can resolve
        /// a separate operation service later.
        /// </summary>
        public LoyaltySailPlayService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _credentials = lifetimeScope.Resolve<ICredentials>();
            _promocodeClient = lifetimeScope.Resolve<IPromocodeClient>();
            _paymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _purchaseClient = lifetimeScope.Resolve<IPurchaseClient>();
            _attributesService = lifetimeScope.Resolve<ISailPlayAttributesService>();
            _promocodeService = lifetimeScope.Resolve<IOrderPromocodeService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderService = lifetimeScope.Resolve<IOrderSplitService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;
        }

        /// <inheritdoc />
        public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
        {
            // Orders the config excludes leave payments and discounts untouched.
            if (order.IsUseOrder(_configurationService.Get()) == false)
            {
                _logger.Information("Обновление скидок для заказа {Num}:{Id} пропущено, т.к. в конфиге отключена обработка заказа.", order.Number, order.Id);
                return;
            }

            _logger.Information("Сработало обновление скидок для заказа {Num}:{Id}.", order.Number, order.Id);

            // A null calc (order no longer found, or the request failed and nothing was cached)
            // stops the update with an exception before any payment is changed.
            var calc = GetCalc(order) ?? throw new ArgumentNullException();

            //Получаем потенциальную скидку
            decimal potentialDiscount = _orderDiscountService.GetSailPlayDiscount(order, calc?.Cart);

            // The stored intention is written into the receipt as a points payment; UpdatePoints
            // removes the old one first, so a stored 0 leaves no points payment.
            decimal points = GetProvisionalPoints(order);
            _logger.Information("Sum of points for substitution in receipt: {Points}", points);
            UpdatePoints(order, points, operationService);
            _orderDiscountService.UpdateDiscount(order, calc?.Cart, operationService);
            // Runs after discounts are applied, because the excess it looks for only appears once
            // ResultSum has dropped.
            TryCorrectSecondPayment(order, operationService);
            _logger.LogAppliedDiscounts(_scope.Resolve<IOperationService>(), _orderDiscountService,
                _paymentService, order, potentialDiscount, points);

            // Only delivery orders get the wider rebalancing of non-points payments.
            if (order is IDeliveryOrder)
            {
                CorrectPayments(order, operationService);
            }
        }

        
        /// <summary>
        /// Shrinks a Yandex quick-pay payment that no longer fits after points were added. It acts
        /// only when the points payment is positive and the total of payments exceeds ResultSum by
        /// exactly the points sum. Example: ResultSum 1000, points 200, quick pay 1000; total 1200
        /// exceeds 1000 by 200, so the quick pay becomes 800. Any exception, including
        /// SingleOrDefault finding more than one other payment, is logged and swallowed.
        /// </summary>
        private void TryCorrectSecondPayment(IOrder order, IOperationService operationService)
        {
            try
            {
                IPaymentType yndexQrPayment = this._paymentService.GetYandexQuickPayPaymentType();

                IPaymentType pointsType = this._paymentService.GetPointPaymentType();
                // Re-read so the payments include the points payment just added by UpdatePoints.
                order = operationService.TryGetOrderById(order.Id);
                decimal? oldPaymentSum = order.Payments.FirstOrDefault(x => x.Type.Id == pointsType.Id)?.Sum;

                if (oldPaymentSum.GetValueOrDefault() > 0)
                {
                    if (order.Payments.Sum(x => x.Sum) > order.ResultSum)
                    {
                        if (order.Payments.Sum(x => x.Sum) - order.ResultSum == oldPaymentSum)
                        {
                            // Exactly one non-points payment must exist; none skips the
                            // correction, and more than one throws into the catch below.
                            IPaymentItem paymentItem = order.Payments.SingleOrDefault(x => x.Type.Id != pointsType.Id);

                            if (paymentItem != null)
                            {
                                // When the quick-pay type is not found, its null id never matches,
                                // so the method also returns here.
                                if (yndexQrPayment?.Id != paymentItem.Type.Id)
                                {
                                    _logger.Information("Корректировки стороннего платежа не будет, т.к. это не быстрая оплата");
                                    return;
                                }

                                //order.ResultSum фактические данные
                                //oldPaymentSum сумма баллов
                                //paymentItem.Sum данные из платежа, переданные внешне
                                decimal newSum = order.ResultSum - oldPaymentSum.Value;
                                
                                // A positive remainder becomes the new sum of the quick-pay
                                // payment.
                                if (newSum > 0)
                                {
                                    RetryIfEntityModified(() =>
                                    {
                                        _logger.Information("Будет произведена попытка скорректировать сумму платежа {Name} с {From} на {To}", paymentItem.Type.Name, paymentItem.Sum, newSum);
                                        order = operationService.TryGetOrderById(order.Id);
                                        operationService.ChangePaymentItemSum(newSum, 0, newSum, paymentItem, order, _credentials);
                                    });
                                }

                                // When points cover the whole ResultSum, the quick-pay payment is
                                // removed instead of set to zero or less.
                                if (newSum <= 0)
                                {
                                    RetryIfEntityModified(() =>
                                    {
                                        _logger.Information("Будет произведена попытка скорректировать сумму платежа {Name} с {From} на {To}", paymentItem.Type.Name, paymentItem.Sum, newSum);
                                        order = operationService.TryGetOrderById(order.Id);
                                        operationService.DeleteExternalPaymentItem(paymentItem, order, _credentials);
                                    });
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Information(e, "Попытка скорректировать сумму платежа закончилась ошибкой: {Msg}", e.Message);
            }
        }

        /// <inheritdoc />
        public decimal GetPointsMax(IOrder order, int? forceRequestTimeout = null)
        {
            // A timeout forces a fresh request instead of the cached answer; see GetCalc.
            Clients.SailPlay.ResponceContent.CalcData calc = this.GetCalc(order, forceRequestTimeout: forceRequestTimeout);

            if (calc is null)
            {
                return 0;
            }

            // Zero when calc failed or the cart carries no maximum, so callers can clamp against
            // it directly.
            return calc.Cart?.TotalDiscountPointsMaxForUser ?? 0;
        }

        /// <summary>
        /// Проверяет, может ли гость списать переданное количество бонусов.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="points">Требуемое к списанию количество бонусов</param>
        private decimal CheckMaxPoints(IOrder order, decimal points)
        {
            // Calc is asked with the requested points, so the returned maximum reflects that
            // write-off.
            Clients.SailPlay.ResponceContent.CalcData calcData = this.GetCalc(order, points);

            if (calcData is null)
            {
                return 0;
            }

            // Проверка, может ли клиент списать такое количество бонусов.
            // Если требуемое к списанию количество бонусов больше, чем может быть списано, записывается сумма, которую может списать клиент
            decimal pointsMax = calcData.Cart?.TotalDiscountPointsMaxForUser ?? 0;

            // Example: requesting 500 when the maximum is 300 returns 300; requesting 200 returns
            // 200.
            if (points > pointsMax)
                return pointsMax;

            return points;
        }
        
        /// <inheritdoc />
         public void AddProvisionalPoints(decimal points, IOrder order)
        {
            // Computed before anything else; the key includes the order's current FullSum, so
            // points stored now are found again only while the total and client stay the same.
            string cacheKey = GetProvisionalPointsCacheKey(order); 
           
            _logger.Debug("Начал работу метод добавления намерения списать баллы в заказ {Num}:{Id}, запрос списать: {Points}", order.Number, order.Id, points);
            
            // Проверяем, является ли заказ дочерним (есть родительский заказ)
            Guid? parentId = order.GetParentId(_externalDataService);

            // A child of a split order distributes the request among all siblings instead of
            // storing it on itself.
            if (parentId is not null)
            {
                _logger.Debug("Метод намерения списать был вызван для дочернего заказа. Родительский: {Id}", parentId);
                AddProvisionalPointsToChilds(points, order);
                return;
            }
            
            decimal maxOrderPoints = this.GetPointsMax(order);
            // Clamped to the calc maximum, e.g. a request of 500 with a maximum of 300 stores 300.
            points = points > maxOrderPoints
                ? maxOrderPoints 
                : points;

            _externalDataService.SetOrderExternalData(cacheKey, points.ToString(), order, _publicExternalData);
            // The clamped value is also recorded as parent-level provisional points via the order
            // extension.
            order.SetParentProvisionalPoints(points, _externalDataService);

            // The split check only decides which debug message is written; the stored points are
            // the same either way.
            if ((int)_operationService.NeedToSplitOrderBeforePayment(order).CheckSplitRequiredResult > 0)
            {
                _logger.Debug("Заказ {Id}:{Number} в дальнейшем будет разделен", order.Number, order.Id);
                return;
            }

            _logger.Debug("Заказ {Id}:{Number} не будет разделен", order.Number, order.Id);
        }

        /// <summary>
        /// Spreads the requested points over the child orders of a split. The request is first
        /// clamped to the calc maximum, then the calc cart is used to compute each child's share,
        /// and each child gets its share under its own provisional-points key. A child missing from
        /// the distribution gets 0, since FirstOrDefault on the dictionary yields a default pair.
        /// </summary>
        private void AddProvisionalPointsToChilds(decimal points, IOrder order)
        {
            decimal maxOrderPoints = this.CheckMaxPoints(order, points);

            if (points > maxOrderPoints)
            {
                _logger.Fatal("Было запрошено списание больше чем максимально доступно");
                points = maxOrderPoints;
            }
            
            this._orderService.GetSailPlayOrder(order, points);
            List<IOrder> childOrders = order.GetChildOrders(_operationService, _externalDataService);

            //Получаем распределение скидки по заказам для записи экстернали
            Dictionary<Guid, decimal> orderToPoints = OrderExtensions.GetPointToOrders(childOrders, this.GetCalc(order, points)?.Cart);

            foreach (IOrder subOrder in childOrders)
            {
                decimal pointsOnOrder = orderToPoints.FirstOrDefault(x => x.Key == subOrder.Id).Value;
                string cacheKey = GetProvisionalPointsCacheKey(subOrder);
                _externalDataService.SetOrderExternalData(cacheKey, pointsOnOrder.ToString(), subOrder, _publicExternalData);
            }
        }

        /// <summary>
        /// Корректировка типов оплат в заказе. По умолчанию после расчёта скидок типы платежей остаются, что приводит к их неверности.
        /// Метод решает эту проблему обновляя суммы и/или удаляя типы платежей в зависимости от установленной скидки
        /// </summary>
        private void CorrectPayments(IOrder order, IOperationService operationService)
        {
            order = operationService.GetOrderById(order.Id);
            Guid pointsPaymentId = _paymentService.GetPointPaymentType().Id;
            decimal pointsPaymentValue = order.Payments.FirstOrDefault(item => item.Type.Id == pointsPaymentId)?.Sum ?? 0;
            decimal discount = _orderDiscountService.GetOrderDiscount(order);
            // The amount non-points payments must cover once points are taken off.
            decimal orderSumWithoutPoints = order.ResultSum - pointsPaymentValue;

            // Nothing to rebalance when there is no discount and no points payment (a zero points
            // sum makes both sides equal).
            if (discount == 0 && order.ResultSum == orderSumWithoutPoints)
            {
                return;
            }

            // Payments that already fit inside the remainder are left alone; only an overpayment
            // triggers edits.
            if (order.Payments.Where(x => x.Type.Id != pointsPaymentId).Sum(x => x.Sum) <= orderSumWithoutPoints)
            {
                return;
            }

            _logger.Information(
                "В заказе {Id}:{Number} сумма платежей {OldValue} превышает сумму к оплате после установки скидок {NewValue}",
                order.Id, order.Number, order.Payments.Sum(x => x.Sum), orderSumWithoutPoints);

            order = operationService.GetOrderById(order.Id);
            // All changes go into one edit session and are submitted together at the end.
            IEditSession editor = operationService.CreateEditSession();

            foreach (IPaymentItem paymentItem in order.Payments)
            {
                if (paymentItem.Type.Id == pointsPaymentId)
                {
                    continue;
                }

                // Once the remainder is used up, any further non-points payment is removed;
                // external ones need their own delete call.
                if (orderSumWithoutPoints <= decimal.Zero)
                {
                    _logger.Information(
                        "Для заказа {Id}:{Number} будет удален тип оплаты {Payment} на сумму {OldValue}",
                        order.Id, order.Number, paymentItem.Type.Name, paymentItem.Sum);

                    if (paymentItem.IsExternal)
                        editor.DeleteExternalPaymentItem(paymentItem, order);
                    else
                        editor.DeletePaymentItem(paymentItem, order);
                }
                else if (orderSumWithoutPoints != paymentItem.Sum)
                {
                    // External payments cannot have their sum changed here, so an oversized
                    // external payment stays as it is and only a warning is logged.
                    if (paymentItem.IsExternal)
                    {
                        _logger.WithoutSentry().Warning(
                            "Для заказа {Id}:{Number} не удалось поменять сумму платежа {Payment}, т.к. он external", order.Id, order.Number, paymentItem.Type.Name);
                    }
                    else
                    {
                        _logger.Information(
                            "Для заказа {Id}:{Number} будет изменена сумма оплаты {Payment} с {OldValue} на {NewValue}",
                            order.Id, order.Number, paymentItem.Type.Name, paymentItem.Sum, orderSumWithoutPoints);


                        editor.ChangePaymentItemSum(
                            orderSumWithoutPoints, default, default, paymentItem, order);
                    }
                }
                else
                {
                    _logger.Information(
                        "Для заказа {Id}:{Number} сумма оплаты {Payment} соответствует остатку к сумме оплаты с учетом бонусов {OldValue}",
                        order.Id, order.Number, paymentItem.Type.Name, paymentItem.Sum);
                }

                // The remainder is assigned to the first non-points payment only; zeroing it here
                // makes every later one fall into the delete branch.
                orderSumWithoutPoints = 0;
            }

            try
            {
                // A failed submit is logged and not rethrown, so AddOrUpdatePayments still
                // completes.
                operationService.SubmitChanges(editor, _credentials);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error("Для заказа {Id}:{Number} не удалось применить изменения типов оплат, ошибка: {ErrorMessage}", order.Id, order.Number, e.Message);
            }
        } 
        
        /// <inheritdoc/>>
        public decimal GetProvisionalPoints(IOrder order)
        {
            // Shares the lock with ClearProvisionalPoints so a read never overlaps a write made
            // through these methods.
            lock (_appCache)
            {
                // Missing or unparseable data counts as 0 points; the value was written with
                // ToString in the current culture and is parsed back the same way.
                return decimal.TryParse(_externalDataService.TryGetOrderExternalData(GetProvisionalPointsCacheKey(order), order), out decimal result)
                    ? result
                    : 0;
            }
        }

        /// <inheritdoc/>
        public void ClearProvisionalPoints(IOrder order)
        {
            lock (_appCache)
            {
                // Stored as "0" rather than removed, so later reads parse to 0.
                _externalDataService.SetOrderExternalData(GetProvisionalPointsCacheKey(order), 0.ToString(), order, _publicExternalData);
            }
        }

        /// <inheritdoc />
        public List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam)
        {
            // Returns the promotions the guest's promocodes can trigger, or null when the request
            // fails or SailPlay does not answer OK.
            RestSharp.RestResponse<PromocodesResponceContent> result = this._promocodeClient.GetPromocodesForUser(userIdParam, null);
            
            if (result != null)
            {
                if (result.StatusCode.Equals(System.Net.HttpStatusCode.OK) && result != null && result.Data?.Status.Equals(Clients.SailPlay.Enums.ResponceStatus.Ok) == true)
                {
                    // Collects the marketing actions of every promocode into one list.
                    var marketingActionList = result.Data.Promocodes.Where(q => q.PossibleMarketingAction.Any())
                        .SelectMany(s => s.PossibleMarketingAction).ToList();

                    // Pairs each promocode with the actions from that list that its own action
                    // list contains, copying the promocode number onto each item.
                    var preferenceItems = result.Data.Promocodes
                        .SelectMany(s => marketingActionList
                            .Where(q => s.PossibleMarketingAction.Contains(q)).Select(p => new PreferenceItem
                            {
                                Name = p.Name,
                                Alias = p.Alias,
                                Description = p.Description,
                                Id = p.Id,
                                PromoCode = s.Number
                            }))
                        .ToList();
                    
                    _logger.Information($"GetPreference from {userIdParam.Key} {userIdParam.Value}:\r\n{preferenceItems.ToJson(Newtonsoft.Json.Formatting.Indented)}");

                    return preferenceItems;
                }
            }

            return null;
        }

        /// <inheritdoc />
        public void ClearCalcCache(IOrder order)
        {
            lock (_appCache)
            {
                // The key is built without explicit points, so only the entry for the order's
                // currently stored points is removed; entries cached for other point amounts
                // expire on their own after two minutes.
                _appCache?.Remove(this.GetCalcCacheKey(order));
            }
            _logger.Information("Calc query info for order №{Number} was intentionally cleared from cache", order.Number);
        }

        /// <inheritdoc />
        public Dictionary<CalcParam, object> GetCalcParameters(IOrder order, decimal? requestedPointsAmount = null)
        {
            // Builds the calc request for an order, or for its whole split when the order is a
            // child. A child whose split data cannot be obtained gets an empty dictionary, with no
            // cart or user. Points default to what GetCalcPoints returns and are sent as an int.
            Guid? parentId = order.GetParentId(_externalDataService);
            var result = new Dictionary<CalcParam, object>();
            IReadOnlyDictionary<Guid,decimal> discount = this._orderDiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId;
            decimal points;

            if (parentId is not null)
            {
                var splitOrderData = this._orderService.GetSailPlayOrder(order, requestedPointsAmount);

                if (splitOrderData is null)
                {
                    return result;
                }

                // Child orders are matched by id against the split data's child list, so
                // promocodes and attributes come from every sibling, not just this order.
                List<IOrder> orders = this._operationService.GetOrders(false).Where(o => splitOrderData.ChildOrderIds.Contains(o.Id)).ToList();
                result.Add(CalcParam.Cart, splitOrderData.Products);
                result.Add(CalcParam.Promocodes, orders.SelectMany(o => this._promocodeService.GetPromocodes(o)).ToArray());
                result.Add(CalcParam.Attrs, this._attributesService.GetSplitOrderAttributes(orders, splitOrderData));
            }
            else
            {
                // The applied SailPlay discount per item is passed into the cart builder alongside
                // the sending settings.
                result.Add(CalcParam.Cart, order.Items.GetCart(this._sailPlayBasketService.GetSendingSettings(), discount));
                result.Add(CalcParam.Promocodes, this._promocodeService.GetPromocodes(order).ToArray());
                result.Add(CalcParam.Attrs, this._attributesService.GetOrderAttributes(order, requestedPointsAmount));
            }

            result.Add(CalcParam.Verbose, 1);

            points = requestedPointsAmount ?? this.GetCalcPoints(order);

            if (points >= 0)
            {
                
                // The cast drops the fraction, e.g. 150.75 points are sent as 150.
                result.Add(CalcParam.DiscountPointsWriteoff, (int)points);
            }
            else
            {
                // A negative amount is never sent; 0 goes instead.
                _logger.Fatal("Значение бонусов было минусовым");
                result.Add(CalcParam.DiscountPointsWriteoff, 0);
            }
            
            string phoneNumber = _orderUserService.GetUserPhone(order);
            string cardNumber = _orderUserService.GetUserCard(order);
            CheckInType checkinType = order.GetCheckinType(phoneNumber, cardNumber, _externalDataService, _logger);

            // The guest is identified by card or by phone depending on the check-in type; with
            // neither, no user parameter is added.
            if (checkinType == CheckInType.Card)
            {
                result.Add(CalcParam.OriginUserId, cardNumber);
            }
            else if (checkinType == CheckInType.Phone)
            {
                result.Add(CalcParam.UserPhone, phoneNumber);
            }
            
            _logger.Debug("Собраны calc параметры для заказа {Number}:{Id}", order.Number, order.Id);
            return result;
        }
        
        /// <summary>
        /// Brings the stored intention in line with a newly available maximum: a new maximum of 0
        /// clears it, any other differing value is stored through AddProvisionalPoints (which
        /// clamps again), and each change shows a three-second warning.
        /// </summary>
        private void UpdateProvisionalPointsInOrder(IOrder order, decimal currentAvailablePoints)
        {
            decimal provisionalPoints = this.GetProvisionalPoints(order);

            if (provisionalPoints >= 0 && currentAvailablePoints != provisionalPoints)
            {
                if (currentAvailablePoints == 0)
                {
                    this.ClearProvisionalPoints(order);
                    this._operationService.AddWarningMessage("Списание было обнулено в связи с перерасчётом акций.", 3.Seconds());
                }
                else
                {
                    this.AddProvisionalPoints(currentAvailablePoints, order);
                    this._operationService.AddWarningMessage($"Списание было изменено на {currentAvailablePoints} в связи с перерасчётом акций.", 3.Seconds());
                }
            }
        }

        /// <summary>
        /// Returns the SailPlay calc for the order, read afresh by id; a vanished order gives null.
        /// With forceRequestTimeout the request is always made and a failure falls back to whatever
        /// is cached for the key. Without it, LazyCache's GetOrAdd runs the request only on a cache
        /// miss. Successful answers are cached for two minutes.
        /// </summary>
        public CalcData GetCalc(IOrder order, decimal? points = null, int? forceRequestTimeout = null, bool canUpdateOfflineMode = false)
        {
            order = _operationService.TryGetOrderById(order.Id);
            if (order is null)
            {
                return null;
            }

            // The key depends on user, total, points, promocodes and check-in, so any of these
            // changing leads to a new request instead of a stale answer.
            var key = GetCalcCacheKey(order, points);
            if (forceRequestTimeout is not null)
            {
                var calculationProperties = this.GetCalcParameters(order, points);
                var calcResult = _purchaseClient.Calc(calculationProperties, default, forceRequestTimeout);

                // Offline mode is changed only when the caller asks for it, based on the outcome
                // of this request.
                if (canUpdateOfflineMode)
                {
                    order.ChangeOfflineMode(_externalDataService, calcResult, _logger);
                }

                var calc = calcResult.Data;
                // Expected discount, timeout attribute and available points are updated even when
                // calc failed and the data is null.
                order.SetExpectedDiscount(calc?.Cart, _orderDiscountService, _externalDataService);
                order.UpdateTimeoutAttribute(calcResult, _externalDataService);

                UpdateAvailablePoints(order, calc);

                if (calc is { Status: ResponceStatus.Ok })
                {
                    _appCache.Add(key, calc, TimeSpan.FromMinutes(2));
                    LogCalcData(order, calc, key);
                    return calc;
                }

                _logger.Debug("Calc request for order {OrderNumber}:{OrderId} did not complete within timeout {Timeout}.{ErrCode}",
                    order.Number,
                    order.Id,
                    forceRequestTimeout,
                    calc?.StatusCode is null
                        ? string.Empty
                        : $" Код ошибки из калка: {calc.StatusCode}");
               
                // May still return null when no earlier successful answer exists under this key.
                calc = _appCache.Get<CalcData>(key);

                if (calc is not null)
                {
                    _logger.Information("Calc data for order {OrderNumber}:{OrderId} was taken from cache with key {CacheKey}", order.Number, order.Id, key);
                }
                else
                {
                    _logger.Information("Calc data for order {OrderNumber}:{OrderId} was not found in cache by key {CacheKey}, returning empty result", order.Number, order.Id, key);
                }

                return calc;
            }
            
            // The factory runs only when the key is missing from the cache.
            return _appCache.GetOrAdd(key, entry =>
            {
                var calculationProperties = this.GetCalcParameters(order, points);
                var calcResult = _purchaseClient.Calc(calculationProperties);

                if (canUpdateOfflineMode)
                {
                    order.ChangeOfflineMode(_externalDataService, calcResult, _logger);
                }

                var calc = calcResult.Data;
                order.SetExpectedDiscount(calc?.Cart, _orderDiscountService, _externalDataService);
                order.UpdateTimeoutAttribute(calcResult, _externalDataService);

                UpdateAvailablePoints(order, calc);

                if (calc is { Status: ResponceStatus.Ok })
                {
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(2);
                    LogCalcData(order, calc, key);
                    return calc;
                }

                // A failed answer expires at once, so the null is not served to later callers and
                // the next call retries.
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);

                _logger.Debug("Calc request for order {OrderNumber}:{OrderId} did not complete.{ErrCode}",
                    order.Number,
                    order.Id,
                    calc?.StatusCode is null
                        ? string.Empty
                        : $" Код ошибки из калка: {calc.StatusCode}");
                
                return null;
            });
        }

        /// <inheritdoc/>
        public Clients.SailPlay.ResponceContent.DeletedPurchaseResponceContent DeleteOrder(IOrder order)
        {
            // The order number sent is composed from the order's id and number by the helper, the
            // same helper SendOrder uses for ordinary orders.
            var deleteResult = this._purchaseClient.DeletePurchase(OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number));

            if (deleteResult is null)
            {
                return null;
            }

            return deleteResult.Data;
        }

        /// <inheritdoc/>
        public PurchaseResponceContent SendOrder(IOrder order)
        {
            Dictionary<CreatePurchaseParam, object> orderParam = new Dictionary<CreatePurchaseParam, object>();
            
            KeyValuePair<UserIdParam, object> checkInValue;
            string phoneNumber = null;
            string cardNumber = null;

            IReadOnlyDictionary<Guid,decimal> discount = _orderDiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId;
            Guid? parentId = order.GetParentId(_externalDataService);
            CheckInType checkinType;

            RestSharp.RestResponse<PurchaseResponceContent> responce;
            if (parentId is null)
            {
                order = _operationService.TryGetOrderById(order.Id);

                // The written-off points come from the order's points payment, truncated to an
                // int.
                orderParam.Add(CreatePurchaseParam.DiscountPointsWriteoff, (int) this._paymentService.GetPointsCount(order));
                orderParam.Add(CreatePurchaseParam.OrderNum, OrderNumSailPlayHelper.GetOrderNum(order.Id, order.Number));
                orderParam.Add(CreatePurchaseParam.Promocodes, this._promocodeService.GetPromocodes(order).ToArray());
                orderParam.Add(CreatePurchaseParam.Cart, order.Items.GetCart(this._sailPlayBasketService.GetSendingSettings(), discount));
                orderParam.Add(CreatePurchaseParam.Attrs, this._attributesService.GetClosedOrderAttributes(order));

                phoneNumber = _orderUserService.GetUserPhone(order);
                cardNumber = _orderUserService.GetUserCard(order);
                checkinType = order.GetCheckinType(phoneNumber, cardNumber, _externalDataService, _logger);
            }
            else
            {
                //Если заказ дочерний необходимо получить весь набор заказов, сформировать позиции цена которых суммирована
                var splitOrderData = this._orderService.GetSailPlayOrder(order, null);
                if (splitOrderData is null)
                {
                    return null;
                }

                List<IOrder> orders = this._operationService.GetOrders(false).Where(o => splitOrderData.ChildOrderIds.Contains(o.Id)).ToList();

                // Until all siblings are closed nothing is sent, so the split goes out as one
                // purchase.
                if (orders.Any(o => o.Status != OrderStatus.Closed))
                {
                    return null;
                }
                // Each child's points are truncated before summing, e.g. 10.5 and 10.5 send 20.
                orderParam.Add(CreatePurchaseParam.DiscountPointsWriteoff, orders.Sum(o => (int) this._paymentService.GetPointsCount(o)));
                orderParam.Add(CreatePurchaseParam.OrderNum, splitOrderData.Number);
                orderParam.Add(CreatePurchaseParam.Promocodes, orders.SelectMany(o => this._promocodeService.GetPromocodes(o)).ToArray());
                orderParam.Add(CreatePurchaseParam.Cart, splitOrderData.Products);
                orderParam.Add(CreatePurchaseParam.Attrs, this._attributesService.GetSplitOrderAttributes(orders, splitOrderData));

                // The guest is taken from the first child order of the split.
                phoneNumber = _orderUserService.GetUserPhone(orders.FirstOrDefault());
                cardNumber = _orderUserService.GetUserCard(orders.FirstOrDefault());
                checkinType = order.GetCheckinType(phoneNumber, cardNumber, _externalDataService, _logger);
            }

            orderParam.Add(CreatePurchaseParam.ForceComplete, 1);

            if (checkinType == CheckInType.Card)
            {
                checkInValue = new KeyValuePair<UserIdParam, object>(UserIdParam.OriginUserId, cardNumber);
            }
            else if (checkinType == CheckInType.Phone)
            {
                checkInValue = new KeyValuePair<UserIdParam, object>(UserIdParam.UserPhone, phoneNumber);
            }
            else
            {
                checkInValue = default;
            }

            // For an offline order with a client, the guest must exist in SailPlay first; if that
            // cannot be ensured, null is returned and the purchase waits for the next sending
            // round.
            if (order.IsOffline(_externalDataService) && _orderUserService.GetOrderClient(order) is not null &&
                !_sailPlayUserService.EnsureGuestCreated(order, RegistrationType.Auto))
            {
                _logger.WithoutSentry().Warning("При попытке отправки заказа {Num}:{Id} не удалось убедиться что клиент создан в СП. Отправка пропущена до следующей итерации отправок.", order.Number, order.Id);
                return null;
            }

            responce = _purchaseClient.CreatePurchase(orderParam, checkInValue);
            if (responce is null || responce.Data is null)
            {
                return null;
            }

            // Check-in data is cleared only after CreatePurchase returned data.
            if (checkinType == CheckInType.Card)
            {
                // Очищаем данные об идентификации по карте, т.к. были совершены отправки OrderCreate, GetCalc, CreateBill уже с id в СП (так же мог быть отправлен OrderUpdate)
                this._sailPlayUserService.CancelCheckInByCard(cardNumber);
            }
            else if (checkinType == CheckInType.Phone)
            {
                // Очищаем данные об идентификации по телефону, т.к. были совершены отправки OrderCreate, GetCalc, CreateBill уже с id в СП (так же мог быть отправлен OrderUpdate)
                this._sailPlayUserService.CancelCheckInByPhone(phoneNumber);
            }
            
            return responce.Data;
        }
        
        /// <summary>
        /// Points used for calc when none are given: the stored intention for an ordinary order, or
        /// the split's discount points for a child (0 if the split data is missing).
        /// </summary>
        private decimal GetCalcPoints(IOrder order)
        {
            decimal points;
            Guid? parentId = order.GetParentId(_externalDataService);

            if (parentId is null)
            {
                points = this.GetProvisionalPoints(order);
            }
            else
            {
                var splitOrderData = this._orderService.GetSailPlayOrder(order, null);
                points = splitOrderData?.DiscountPoints ?? 0;
            }

            return points;
        }
        
        /// <summary>
        /// Writes the cart totals of a successful calc, with price, new price and discount points
        /// summed over all positions.
        /// </summary>
        private void LogCalcData(IOrder order, CalcData calc, string key)
        {
            _logger.Information(
                "Calc data for order {OrderNumber}:{OrderId} was added to cache with key {CacheKey}. Contained:\n" +
                "total_points = {TotalPoints}, total_discount_points_max_for_user = {TotalPointsForUser}\n" +
                "sum of cart: price = {OldPrice}, new_price = {NewPrice}, discount_points = {Discount}",
                order.Number, order.Id, key, calc.Cart?.TotalPoints, calc.Cart.TotalDiscountPointsMaxForUser,
                calc.Cart?.Positions?.Sum(i => i.Price),
                calc.Cart?.Positions?.Sum(i => i.NewPrice),
                calc.Cart?.Positions?.Sum(i => i.DiscountPoints)
            );
        }
        
        /// <summary>
        /// Обновление суммы бонусных платежей к суммам, которые передаются в калк.
        /// Если баллы нулевые - платёж удаляется.
        /// Если платежа нет - он создается.
        /// </summary>
        private void UpdatePoints(IOrder order, decimal points, IOperationService operationService)
        {
            IPaymentType pointsType = _paymentService.GetPointPaymentType();
            
            if (pointsType is null)
            {
                _logger.WithoutSentry().Warning("Тип оплаты для списания не найдён, установка бонусного типа оплаты пропущена.");
                return;
            }

            // Deletion is retried on concurrent modification, re-reading the order on each
            // attempt.
            if (_paymentService.GetPointsCount(order) > decimal.Zero)
            {
                try
                {
                    RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        IPaymentItem payment = order.Payments.First(item => item.Type.Id == pointsType.Id);
                        operationService.DeletePaymentItem(payment, order, _credentials);
                    });
                }
                catch (ConstraintViolationException e)
                {
                    _logger.WithoutSentry().Error(e, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, e.Message);
                    return;
                }
                catch (Exception e)
                {
                    _logger.Error(e,"Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, e.Message);
                    return;
                }
            }

            if (points <= decimal.Zero)
            {
                return;
            }

            try
            {
                // The whole add-and-submit is retried on concurrent modification; an
                // InvalidOperationException from the submit is logged and not retried.
                RetryIfEntityModified(() =>
                {
                    order = operationService.GetOrderById(order.Id);

                    IEditSession editor = operationService.CreateEditSession();

                    INewPaymentItemStub paymentItem = editor.AddPaymentItem(points,
                        new ExternalPaymentItemAdditionalData
                        {
                            CustomData = Guid.NewGuid()
                                .ToString()
                        },
                        pointsType, order);
                    editor.ChangePaymentItemSum(points, 0, points, paymentItem, order);

                    try
                    {
                        operationService.SubmitChanges(editor, _credentials);
                        _logger.Information("A bonus type has been added to the order in the amount of: {Points}", points);
                    }
                    catch (InvalidOperationException e)
                    {
                        _logger.Information("A bonus type has not been added to the order: {ErMsg}", e.Message);
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to add bonus points: {ErrorMessage}", e.Message);
            }
        }

        /// <summary>
        /// Runs the action and retries it up to retryCount more times (four attempts in all by
        /// default) when the order was modified concurrently. Callers re-read the order inside the
        /// action so each attempt works on fresh data. Other exceptions, and the last
        /// EntityModifiedException, reach the caller.
        /// </summary>
        private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
        {
            Polly.Policy.Handle<EntityModifiedException>()
                .Retry(retryCount, (ex, retryAttempt) =>
                {
                    _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}", retryAttempt, ex.Message);
                })
                .Execute(actionToExecute);
        }
        
        /// <summary>
        /// The key ties stored points to the order id, its client and its FullSum; e.g. a total
        /// changing from 1000 to 1200 gives a new key, and the earlier points read back as 0.
        /// Delivery orders use their client id, others the first customer id.
        /// </summary>
        private string GetProvisionalPointsCacheKey(IOrder order)
        {
            order = _operationService.GetOrderById(order.Id);
            if (order is IDeliveryOrder deliveryOrder)
            {
                return $@"Provisional points {deliveryOrder.Id} {deliveryOrder.Client?.Id} {deliveryOrder.FullSum}";
            }
            else
            {
                return $@"Provisional points {order.Id} {order.CustomerIds?.FirstOrDefault()} {order.FullSum}";
            }
        }

        /// <summary>
        /// Child orders use the parent id, so siblings share parent-level entries unless their own
        /// totals, users, points or promocodes differ. Explicit points go into the key as given;
        /// otherwise the stored points are used, matching what GetCalcParameters sends.
        /// </summary>
        private string GetCalcCacheKey(IOrder order, decimal? points = null)
        {
            string phone = _orderUserService.GetUserPhone(order);
            string card = _orderUserService.GetUserCard(order);

            return
                $@"{nameof(GetCalc)} {order.GetParentId(_externalDataService) ?? order.Id} {phone} {card} {order.FullSum} {points ?? GetCalcPoints(order)} ({string.Join(",", _promocodeService.GetPromocodes(order).ToArray())}) {order.GetCheckInByHand(_externalDataService)}";
        }
      
        /// <summary>
        /// Обновление суммы максимум баллов для заказа (в рамках отображения карта лояльности)
        /// </summary>
        private void UpdateAvailablePoints(IOrder order, CalcData calcData)
        {
            // A calc without a maximum leaves the previously published value in place.
            if (calcData?.Cart?.TotalDiscountPointsMaxForUser != null)
            {
                _externalDataService.SetOrderExternalData(AvailablePointsKey, calcData.Cart.TotalDiscountPointsMaxForUser.ToString(), order, _publicExternalData);
            }
        }
    }
}
