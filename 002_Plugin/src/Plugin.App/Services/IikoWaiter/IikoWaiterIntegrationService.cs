/*
 * Serves iikoWaiter requests for one order against SailPlay: checking a guest in or out, returning
 * loyalty data and returning payment limits. Each public method first resolves the order by Id
 * through GetOrder, which throws OrderNotFoundException when the order is missing. CheckIn
 * identifies the guest by phone or card, fetches the SailPlay user and attaches it to the order
 * through IOrderUserService. GetLoyalty later reads the phone, the card and the stored check-in
 * type back from the order, then queries SailPlay again for the points balance and favourite
 * products.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Exceptions;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Server.IikoWaiter.Exceptions;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Models;
using Serilog;

namespace Plugin.App.Services.IikoWaiter
{
    /// <summary>
    /// Интеграция с SailPlay
    /// </summary>
    public class IikoWaiterIntegrationService : IIikoWaiterIntegrationService
    {
        /// <summary>
        /// Passed as the timeout argument to the user-data lookups by phone and by card.
        /// </summary>
        private const int RequestsTimeout = 5;

        private readonly IValidateService _validateService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IAssortmentService _assortmentService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly IExternalDataService _externalDataService;
        private readonly ILogger _logger;

        public IikoWaiterIntegrationService(
            IValidateService validateService,
            ILoyaltySailPlayService loyaltySailPlayService,
            IExternalDataService externalDataService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IOrderPaymentService orderPaymentService,
            IAssortmentService assortmentService,
            ILogger logger)
        {
            _validateService = validateService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _assortmentService = assortmentService;
            _externalDataService = externalDataService;
            _orderPaymentService = orderPaymentService;
            _logger = logger;
        }

        /// <inheritdoc />
        public void CancelCheckIn(Guid orderId)
        {
            var order = GetOrder(orderId);
            
            _orderUserService.DeleteUser(order, _operationService);
        }

        /// <inheritdoc />
        public CheckinResponse CheckIn(Guid orderId, CheckinRequest request)
        {
            var order = GetOrder(orderId);

            UserData user = null;
            var type = CheckInType.Unknown;

            // The phone format is tried before the card format, so a value valid as both is
            // treated as a phone.
            if (_validateService.Phone(request.Value))
            {
                user = _sailPlayUserService.GetUserDataByPhone(request.Value, RequestsTimeout);
                
                type = CheckInType.Phone;
            }
            else if (_validateService.Card(request.Value))
            {
                user = _sailPlayUserService.GetUserData(request.Value, RequestsTimeout);
                
                type = CheckInType.Card;
            }
            
            // This also covers a value that is neither a phone nor a card: user stays null, its
            // status reads as null and the exception is thrown.
            if (user?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok)
                throw new UserFacingException("Не удалось получить информацию о госте в системе SailPlay");

            // The check-in type chosen above is passed along with the user.
            _orderUserService.AddUser(order, user, type, _operationService, false);

            return new CheckinResponse();
        }

        /// <inheritdoc />
        public LoyaltyResponse GetLoyalty(Guid orderId)
        {
            var order = GetOrder(orderId);
            
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);

            // Comes from the order's stored check-in type, which defaults to Phone when nothing is
            // stored.
            var checkInType = order.GetCheckinType(phone, card, _externalDataService, _logger);

            UserData sailPlayUser;

            if (checkInType == CheckInType.Phone)
            {
                sailPlayUser = _sailPlayUserService.GetUserDataByPhone(phone, RequestsTimeout);
            }
            else if (checkInType == CheckInType.Card)
            {
                sailPlayUser = _sailPlayUserService.GetUserData(card, RequestsTimeout);
            }
            else
            {
                // Any other type, such as Unknown, gives a null response rather than an exception.
                return null;
            }

            var pointPaymentType = _orderPaymentService.GetPointPaymentType();
            var response = new LoyaltyResponse
            {
                ProductSKUs = GetFavouriteProductNumbers(checkInType, phone, card) ?? new List<string>(),
                Suggestions = new List<object>(),
                UserWallets = new List<UserWallet>
                {
                    new UserWallet
                    {
                        // Without a point payment type the wallet gets Guid.Empty and a null name;
                        // a missing user or missing points gives a balance of 0.
                        Id = pointPaymentType?.Id ?? Guid.Empty,
                        Name = pointPaymentType?.Name,
                        Balance = sailPlayUser?.Points?.Confirmed ?? 0
                    }
                }
            };

            return response;
        }

        /// <inheritdoc />
        public PaymentLimitsResponse GetPaymentLimits(Guid orderId)
        {
            var order = GetOrder(orderId);

            // Only the bonus limit comes from SailPlay; the deposit limit is always reported as
            // zero.
            var bonusSum = _loyaltySailPlayService.GetPointsMax(order);

            return new PaymentLimitsResponse
            {
                BonusSum = bonusSum,
                DepositSum = decimal.Zero
            };
        }

        /// <summary>
        /// Maps SailPlay favourite product ids to iiko product numbers. Ids that match no product,
        /// or whose product has an empty number, are dropped. An unknown check-in type gives an
        /// empty list.
        /// </summary>
        private List<string> GetFavouriteProductNumbers(CheckInType checkInType, string phone, string card)
        {
            string[] productIds;

            var productNumbers = new List<string>();

            if (checkInType == CheckInType.Phone)
            {
                productIds = _sailPlayUserService.GetFavoriteProductsByPhone(phone);
            }
            else if (checkInType == CheckInType.Card)
            {
                productIds = _sailPlayUserService.GetFavoriteProducts(card);
            }
            else
            {
                productIds = null;
            }

            if (productIds != null && productIds.Any())
            {
                foreach (var id in productIds)
                {
                    var productNumber = _assortmentService.GetProductByIdentifier(id)?.Number;
                    
                    if (!string.IsNullOrEmpty(productNumber))
                    {
                        productNumbers.Add(productNumber);
                    }
                }
            }

            return productNumbers;
        }

        /// <summary>
        /// Shared lookup for every public method; the exception is built from the Id that was not
        /// found.
        /// </summary>
        private IOrder GetOrder(Guid orderId)
        {
            var order = _operationService.TryGetOrderById(orderId);

            if (order == null)
                throw new OrderNotFoundException(orderId);

            return order;
        }
    }
}
