/*
 * Finds the payment types used for loyalty payments among those the operation service exposes, and
 * totals how much of an order was paid with them. The discount and point types are looked up again
 * on every call: by payment system key or, for points, first by name. The quick-pay type is
 * resolved through the id from the CPQR handle service and kept in the shared app cache. Each
 * lookup gives null when nothing matches, and the two totals turn that into 0.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using Plugin.Sdk.Extensions;

namespace Plugin.App.Services.SailPlay
{
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        private readonly ICpqrHandleService _cpqrHandleService;

        private readonly IOperationService _operationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        public OrderPaymentService(IOperationService operationService, ICpqrHandleService cpqrHandleService, IAppCache appCache, ILogger logger)
        {
            _appCache = appCache;
            _cpqrHandleService = cpqrHandleService;
            _operationService = operationService;

            _logger = logger;
        }

        /// <summary>
        /// Sums every payment of the order whose type id equals the discount type's id; for
        /// example, payments of 300 on that type and 200 in cash give 300.
        /// </summary>
        public decimal GetDiscountCount(IOrder order)
        {
            var paymentType = GetDiscountPaymentType();
            if (paymentType == null)
            {
                return 0;
            }
            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }

        public IPaymentType GetDiscountPaymentType()
        {
            return _operationService.GetPaymentTypes().FirstOrDefault(item => _operationService.GetPaymentSystemKey(item) == "sp_discount");
        }
        /// <summary>
        /// The name match wins. The key lookup runs only when no type has that name, and it uses
        /// SingleOrDefault, so two types sharing the key throw, get logged and give null instead of
        /// one being picked.
        /// </summary>
        public IPaymentType GetPointPaymentType()
        {
            var discountType = _operationService.GetPaymentTypes().FirstOrDefault(i => i.Name.Equals("SailPlay", StringComparison.OrdinalIgnoreCase));
            if (discountType == null)
            {
                try
                {
                    discountType = _operationService.GetPaymentTypes().SingleOrDefault(item => _operationService.GetPaymentSystemKey(item) == "sp_points");
                }
                catch (InvalidOperationException ex)
                {
                    discountType = null;
                    _logger?.WithoutSentry()
                                .Error(ex, "Ошибка получения бонусного типа оплаты. По ключу бонусного типа оплаты настроено более одного платежа в iikoOffice");
                }
            }
            return discountType;
        }
		
        public IPaymentType GetYandexQuickPayPaymentType()
        {
            const string cacheKey = "YandexPay_QuickPayment";

            try
            {
                // The factory's argument is the cache entry, so each branch sets its own sliding
                // expiration: 1 second when the id is missing or no type has it, so a newly
                // configured type is picked up almost at once, and 2 hours once a type is found.
                return _appCache.GetOrAdd("GetYandexQuickPayPaymentType", _ =>
                {
                    var paymentId = _cpqrHandleService.GetYandexPaymentTypeId();

                    if (paymentId == null || paymentId == Guid.Empty)
                    {
                        _.SlidingExpiration = 1.Seconds();
                        return null;
                    }

                    var paymentType = _operationService
                        .GetPaymentTypes()
                        .FirstOrDefault(i => i.Id == paymentId);

                    _logger.Information("[CPQR] Получен тип оплаты {PaymentType}",
                        paymentType?.Name);
                    _.SlidingExpiration = paymentType == null ? 1.Seconds() : 2.Hours();

                    return paymentType;
                });
            }
            catch (Exception ex)
            {
                // Any failure, whether from the cache or from the lookups inside the factory, is
                // logged and turned into null, the same result as not found.
                _logger.Information(ex, "[ERROR] [{0}] Не удалось получить тип оплаты для {1}, проверьте что данный тип оплаты настроен в Iiko Office", nameof(GetYandexQuickPayPaymentType), cacheKey);
                return null;
            }
        }

        /// <summary>
        /// Totals the same way as GetDiscountCount but against the point payment type, so it also
        /// returns 0 when that type can't be resolved.
        /// </summary>
        public decimal GetPointsCount(Resto.Front.Api.Data.Orders.IOrder order)
        {
            var paymentType = GetPointPaymentType();
            if (paymentType == null)
            {
                return 0;
            }
            return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
        }
    }
}
