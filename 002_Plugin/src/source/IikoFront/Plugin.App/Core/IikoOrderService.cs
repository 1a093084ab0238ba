/*
 * Links an iiko front order to a SailPlay user. It reads the phone or card of the order's guest
 * and fetches that user's data by phone through a short-lived cache. It also finds or creates an
 * iiko client, renames it or adds an email, and attaches it to the order. For a split order the
 * client goes onto each child order, and the check-in flags are recorded afterwards. Both add
 * paths run through AddGuestToOrder, then SafeAddClientToOrder, then AddClientToOrder. If the
 * order is locked for editing, SafeAddClientToOrder retries inside the front's edit of the current
 * order. Failures while adding post an error message to the front and are rethrown.
 */
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services.IikoFront
{
    using System;
    using Microsoft.Extensions.Caching.Memory;
    using Clients.SailPlay.Models;
    using LazyCache;
    using Resto.Front.Api.Data.Brd;
    using System.Collections.Generic;
    using System.Linq;
    using Enums;
    using Plugin.App.Extensions;
    using Plugin.App.Models.Configs;
    using Plugin.Sdk.Extensions;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Search;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    

    /// <summary>
    /// Сервис для работы с пользователем заказа
    /// </summary>
    public sealed class OrderUserService : IOrderUserService
    {
        /// <summary>
        /// Name given to clients created from a phone number alone, when no loyalty profile data is
        /// at hand.
        /// </summary>
        private const string DefaultClientName = "Клиент SailPlay";
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly ISailPlayUserService _userSailPlayService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOrderSplitService _orderService;
        private readonly ILifetimeScope _scope;
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;

        /// <summary>
        /// Each read resolves IOperationService from the stored scope again, unlike the other
        /// dependencies, which the constructor resolves once.
        /// </summary>
        private IOperationService OperationService { get => _scope.Resolve<IOperationService>(); }

        public OrderUserService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _userSailPlayService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderService = lifetimeScope.Resolve<IOrderSplitService>();
            _credentials = lifetimeScope.Resolve<Resto.Front.Api.Data.Security.ICredentials>();
            _scope = lifetimeScope;
        }


        /// <inheritdoc />
        public string GetUserPhone(IOrder order)
        {
            // The order is re-read by id so the phones and customer ids reflect the front's
            // current state rather than the snapshot the caller passed.
            order = OperationService.TryGetOrderById(order.Id);
            // Delivery orders carry their client directly, so no client lookup by id is needed.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (deliveryOrder.Client?.Phones?.All(x => !x.IsMain && !string.IsNullOrEmpty(x.Value)) == true)
                {
                    // Only logged, not handled: with no main phone the return below yields null,
                    // so such a guest is treated as having no phone.
                    _logger.Fatal("Засечен случай когда у клиента доставки есть телефоны и ни одного главного: {@Phones}", deliveryOrder.Client?.Phones);
                }

                return deliveryOrder.Client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value;
            }

            // Hall orders may list several customers; only the first is used, and an empty Guid
            // means the order has no guest.
            var id = order.CustomerIds.FirstOrDefault();

            if (id == default)
            {
                return null;
            }

            var client = OperationService.GetClientById(id);

            if (client?.Phones == null)
            {
                return null;
            }

            if (client.Phones.All(x => !x.IsMain && !string.IsNullOrEmpty(x.Value)))
            {
                _logger.Fatal("Засечен случай когда у клиента зала есть телефоны и ни одного главного: {@Phones}", client.Phones);
            }

            return client.Phones.FirstOrDefault(item => item.IsMain)?.Value;
        }

        public string GetUserCard(IOrder order)
        {
            // Unlike GetUserPhone, the delivery case reads the card from the passed object before
            // any re-read of the order.
            if (order is IDeliveryOrder deliveryOrder)
            {
                return deliveryOrder.Client?.CardNumber;
            }

            order = OperationService.TryGetOrderById(order.Id);
            var id = order.CustomerIds.FirstOrDefault();

            // The client returned by GetClientById is dereferenced directly.
            return id == default ? null : OperationService.GetClientById(id).CardNumber;
        }

        /// <summary>
        /// Получить пользователя по заказу
        /// </summary>
        /// <param name="order">По его телефону получим пользователя</param>
        /// <param name="forceRefreshCache">Игнорировать кеш</param>
        public UserData GetUserData(IOrder order, bool forceRefreshCache = false)
        {
            try
            {
                // Пользователь может быть представлен с телефоном
                var phone = GetUserPhone(order);
                
                // Without a phone there is no cache key and nothing to search by, so null is
                // returned.
                if (phone == null)
                {
                    return null;
                }
                
                // One cache entry per phone, for example "OrderUserService 123" for phone "123",
                // so every order of the same guest shares it.
                var key = $"OrderUserService {phone}";

                return _appCache.GetOrAdd(key, (entry) =>
                {
                    // The entry first expires immediately, so a null result is effectively not
                    // kept; only a found user is cached, for 120 seconds.
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                    
                    var userInfo = _userSailPlayService.GetUserDataByPhone(phone, 10, 0, null, false);
                    if (userInfo != null)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                    }

                    return userInfo;
                });
            }
            catch (Exception e)
            {
                // Any failure, including one from the user service, is logged at Information level
                // and turned into null, so callers cannot tell an error from a missing user.
                _logger?.Information(e, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Добавить в заказ iiko-пользователя
        /// </summary>
        /// <param name="order">Заказ в который будет добавлен гость</param>
        /// <param name="phone">Телефон пользователя</param>
        /// <param name="operationService">Команды для работы с заказом</param>
        public void AddIikoUserByPhone(
            IOrder order,
            string phone,
            IOperationService operationService,
            bool checkInByHand)
        {
            // Same as AddIikoUserByPhoneWithResult with the resulting client id discarded.
            AddIikoUserByPhoneWithResult(order, phone, operationService, checkInByHand);
        }

        public Guid? AddIikoUserByPhoneWithResult(
            IOrder order,
            string phone,
            IOperationService operationService,
            bool checkInByHand)
        {
            try
            {
                // An existing iiko client with this phone is reused; otherwise a new one is
                // created with this phone as its main and only number.
                var client = GetIIkoClientByPhone(phone, operationService);
                if (client == null)
                {
                    client = operationService.CreateClient(Guid.NewGuid(), DefaultClientName, new List<PhoneDto>
                    {
                        new PhoneDto() { IsMain = true, PhoneValue = phone }
                    }, null, DateTime.Now, _credentials);

                    _logger.Debug("Клиент не был найден в iiko, был создан новый клиент {@Client} по данным: телефон:{Phone}", client, phone);
                }

                _logger.Debug("В заказ {Num}:{Id} будет добавлен клиент: {@Client}", order.Number, order.Id, client);

                // Check-in flags are written only after the client is really on the order; a
                // failed add returns null and leaves them untouched.
                if (!AddGuestToOrder(order, client, operationService))
                {
                    return null;
                }

                order.SetCheckInByHand(checkInByHand, _externalDataService, _logger);
                // This path always records the check-in type as Phone.
                order.SetCheckInType(App.Enums.CheckInType.Phone, _externalDataService, _logger);
                return client.Id;
            }
            catch (Exception)
            {
                // The front shows the error message, and the exception still propagates to the
                // caller.
                operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
                throw;
            }
        }

        /// <summary>
        /// Добавить искомого пользователя в заказ
        /// </summary>
        /// <param name="order">Заказ в который будет добавлен гость</param>
        /// <param name="userData">Данные пользователя, по которым будет найден/создан iiko-фронт пользователь</param>
        /// <param name="checkInType">Способы идентификации пользователя</param>
        /// <param name="operationService">Команды для работы с заказом</param>
        public void AddUser(
            IOrder order,
            UserData userData,
            CheckInType checkInType,
            IOperationService operationService,
            bool checkInByHand)
        {
            AddUserWithResult(order, userData, checkInType, operationService, checkInByHand);
        }

        public Guid? AddUserWithResult(
            IOrder order,
            UserData userData,
            CheckInType checkInType,
            IOperationService operationService,
            bool checkInByHand)
        {
            _logger.Debug("Сработал метод {FuncName} для заказа {Num}:{Id}", nameof(AddUser), order.Number, order.Id);
            try
            {
                // A null service falls back to the one resolved from the scope.
                operationService ??= this.OperationService;

                // The client is looked up by card (OriginUserId) when one is given, otherwise by
                // phone.
                var client = GetIIkoClient(userData, operationService);
                order = operationService.TryGetOrderById(order.Id);

                // Display name is FirstName plus MiddleName when both are set, FirstName alone
                // when only it is set, else a placeholder; for example FirstName "X" with
                // MiddleName "Y" gives "X Y".
                var userName = "Без имени";

                if (!string.IsNullOrEmpty(userData.FirstName))
                {
                    userName = userData.FirstName;
                    if (!string.IsNullOrEmpty(userData.MiddleName))
                    {
                        userName = userData.FirstName + " " + userData.MiddleName;
                    }
                }

                if (client == null)
                {
                    // The phone list is passed only when a phone is known. OriginUserId goes where
                    // the phone-only path passes null, and GetIIkoClient later searches the
                    // CardNumber field with this same value.
                    client = operationService.CreateClient(
                        Guid.NewGuid(),
                        userName,
                        userData.Phone == null
                            ? null
                            : new List<PhoneDto>()
                            {
                                new PhoneDto { IsMain = true, PhoneValue = userData.Phone }
                            },
                        userData.OriginUserId,
                        DateTime.Now,
                        _credentials);

                    _logger.Debug("Клиент не был найден в iiko, был создан новый клиент {@Client} по данным: имя:{Name}, телефон:{Phone}, карта:{Card}",
                        client, userName, userData.Phone, userData.OriginUserId);
                }
                else
                {
                    _logger.Debug("Был найден клиент: {@Client}", client);

                    // Renaming happens only when the profile has a first name and it differs from
                    // the iiko name, ignoring case. The client is then fetched again so later
                    // steps see the new name.
                    if (!string.IsNullOrEmpty(userData.FirstName) && !client.Name.Equals(userName, StringComparison.OrdinalIgnoreCase))
                    {
                        operationService.ChangeClientName(userName, client, _credentials);
                        client = GetIIkoClient(userData, operationService);

                        _logger.Debug("Имя клиента было изменено: {@Client}", client);

                    }
                }

                // An email is added only when it is given and the client has no email equal to it
                // (compared case-sensitively).
                if (!string.IsNullOrEmpty(userData.Email)
                    && !client.Emails.Any(x => x.Value.Equals(userData.Email)))
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(userData.Email))
                        {
                            operationService.ChangeClientEmails(
                                new List<EmailDto>() { new EmailDto() { IsMain = true, EmailValue = userData.Email } },
                                client,
                                _credentials);

                            // Re-fetched so the Emails list used afterwards includes the change.
                            client = GetIIkoClient(userData, operationService);
                            _logger.Debug("Почта клиента была изменена: {@Client}", client);
                        }
                    }
                    catch (Exception e)
                    {
                        // An email failure does not stop the check-in; it is logged and the client
                        // is re-read so later steps work with its current state.
                        _logger?.WithoutSentry().Error("Failed to add guest email: {ErrorMessage}", e);
                        client = GetIIkoClient(userData, operationService);
                    }
                }

                if (!AddGuestToOrder(order, client, operationService))
                {
                    return null;
                }

                order.SetCheckInByHand(checkInByHand, _externalDataService, _logger);
                order.SetCheckInType(checkInType, _externalDataService, _logger);

                // Only card and phone check-ins start a check-in on the SailPlay side; other types
                // just record the type on the order.
                switch (checkInType)
                {
                    case CheckInType.Card:
                        _userSailPlayService.StartCheckInByCard(userData.OriginUserId);
                        break;
                    case CheckInType.Phone:
                        _userSailPlayService.StartCheckInByPhone(userData.Phone);
                        break;
                }

                return client.Id;
            }
            catch (Exception)
            {
                operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
                throw;
            }
        }

        /// <summary>
        /// Добавить гостя в заказ
        /// </summary>
        /// <returns>Успех/неуспех применения изменений</returns>
        private bool AddGuestToOrder(
        IOrder order, IClient client, IOperationService operationService = null)
        {
            try
            {
                operationService ??= this.OperationService;
                // A split order is only looked up when the order has a parent id stored in
                // external data.
                var parentOrderId = order.GetParentId(_externalDataService);
                var sailPlayOrder = parentOrderId.HasValue
                    ? this._orderService.GetSailPlayOrder(order, null)
                    : default;
                
                // Without a split record or child orders, the guest goes on the given order
                // itself.
                if (sailPlayOrder == null || !sailPlayOrder.ChildOrderIds.Any())
                {
                    return SafeAddClientToOrder(operationService, order, client, _credentials);
                }

                // Each child order gets the same client. The first failure returns false, and
                // children already processed keep the client.
                foreach (var guid in sailPlayOrder?.ChildOrderIds)
                {
                    _logger.Debug("Добавление гостя было вызвано для заказов {@ChildOrders}",
                        sailPlayOrder?.ChildOrderIds);
                    IOrder childOrder = operationService.GetOrderById(guid);
                    if (!SafeAddClientToOrder(operationService, childOrder, client, _credentials))
                    {
                        return false;
                    }
                    
                    // Stores the split record's parent id on the child after it receives the
                    // guest.
                    childOrder.SetParentId(sailPlayOrder.ParentOrderId, this._externalDataService);
                }

                // Remembers on the split record which client was checked in.
                sailPlayOrder.CheckInGuest = client.Id;
                
                _logger.Debug("Гость [Name: {Name}, Main phone: {Phone}, Card: {Card}] был успешно физически добавлен в заказ {Num}:{Id}", 
                    client?.Name, client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value, client?.CardNumber,
                    order.Number, order.Id);

                return true;
            }
            catch (Exception e)
            {
                // Logged without Sentry, then rethrown so the calling method posts its error
                // message.
                _logger?.WithoutSentry().Error(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Удалить сохраненного ранее пользователя
        /// </summary>
        /// <param name="order">полоучить пользователя из этого заказа</param>
        public void DeleteUser(IOrder order, IOperationService operationService)
        {
            // Reads go through the scope's operation service, while the removal uses the one
            // passed in.
            order = OperationService.TryGetOrderById(order.Id);
            var id = order.CustomerIds.FirstOrDefault();

            if (id == default)
            {
                return;
            }

            var client = OperationService.TryGetClientById(id);
            order = OperationService.TryGetOrderById(order.Id);
            // Only the first customer of the order is removed.
            operationService.RemoveOrderClient(order, client, _credentials);
        }

        /// <summary>
        /// Проверить пустышки
        /// </summary>
        public bool OrderHasClient(IOrder order, IOperationService operationService = null)
        {
            operationService ??= this.OperationService;
            // Returns true exactly when the re-read order has a non-empty first customer id.
            order = operationService.TryGetOrderById(order.Id);
            var id = order.CustomerIds.FirstOrDefault();
            if (id == default)
            {
                return false;
            }

            return true;
        }

        private bool SafeAddClientToOrder(
        IOperationService os, IOrder order, IClient client,
        Resto.Front.Api.Data.Security.ICredentials credentials)
        {
            bool added;
            try
            {
                // A fresh read of the order before adding; the exception path below covers an
                // order currently open for editing on the front.
                order = os.GetOrderById(order.Id);
                return AddClientToOrder(os, order, client, credentials);
            }
            catch (EntityAlreadyInUseException)
            {
                // Тут такая ситуация — заказ открыт (редактируется) на фронте,
                // поэтому выполняем команду добавления гостя в мутексе редактирования.
                added = false;

                // The add is repeated inside the front's edit of the current order, using the
                // operation service that edit supplies (args.Item2). If the callback does not run,
                // added stays false.
                OperationService.TryEditCurrentOrder(args =>
                {
                    order = args.Item2.TryGetOrderById(order.Id);
                    added = AddClientToOrder(args.Item2, order, client, credentials);
                    order = args.Item2.TryGetOrderById(order.Id);
                });

                return added;
            }
        }

        private bool AddClientToOrder(
        IOperationService os, IOrder order, IClient client,
        Resto.Front.Api.Data.Security.ICredentials credentials)
        {
            // Adding is idempotent: a client already on the delivery order or in its customer ids
            // counts as success without calling the front.
            if (order is IDeliveryOrder deliveryOrder && deliveryOrder.Client?.Id == client.Id)
            {
                return true;
            }

            if (order.CustomerIds?.Contains(client.Id) == true)
            {
                return true;
            }

            // The front's own result decides success, and it is logged either way.
            if (os.AddClientToOrder(order, client, credentials))
            {
                _logger.Information("В заказ {Num}:{Id} был добавлен гость: {@Client}", order.Number, order.Id, client);
                return true;
            }

            _logger.Warning("В заказ {Num}:{Id} не удалось добавить гостя: {@Client}", order.Number, order.Id, client);
            return false;
        }

        /// <summary>
        /// Получить клиента заказа
        /// </summary>
        public IClient GetOrderClient(IOrder order, IOperationService operationService = null)
        {
            // Delivery orders return their embedded client without re-reading the order.
            if (order is IDeliveryOrder deliveryOrder)
            {
                return deliveryOrder.Client;
            }

            operationService ??= this.OperationService;
            order = operationService.TryGetOrderById(order.Id);
            // A missing order or customer list yields null instead of an exception.
            if (order?.CustomerIds == null)
            {
                return null;
            }

            var id = order.CustomerIds.FirstOrDefault();

            return id == default ? null : operationService.TryGetClientById(id);
        }

        private IClient GetIIkoClient(UserData userData, IOperationService operationService)
        {
            // Without OriginUserId, the lookup falls back to the phone.
            if (string.IsNullOrWhiteSpace(userData.OriginUserId))
            {
                return GetIIkoClientByPhone(userData.Phone, operationService);
            }

            // An exact search on the card number field; the first match wins when several clients
            // share the value.
            return operationService.SearchClients(
                userData.OriginUserId, _credentials, SearchType.Exact, ClientFields.CardNumber)
                .FirstOrDefault();
        }

        private IClient GetIIkoClientByPhone(string phone, IOperationService operationService)
        {
            return operationService.TryGetClientByPhone(phone, _credentials);
        }
    }
}
