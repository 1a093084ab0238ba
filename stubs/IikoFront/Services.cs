// Stand-in for iikoFront's plug-in services: operation service, edit sessions, notifications, view manager, integration service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace IikoFront
{
    public sealed class Disposable : IDisposable
    {
        private Action _action;
        public Disposable(Action action) => _action = action;
        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }

    public sealed class Notifier<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers) _observers.Add(observer);
            return new Disposable(() => { lock (_observers) _observers.Remove(observer); });
        }

        public void Publish(T value)
        {
            IObserver<T>[] observers;
            lock (_observers) observers = _observers.ToArray();
            foreach (var observer in observers)
                observer.OnNext(value);
        }
    }

    public sealed class Handlers<T> : IHandlersCollection<T>
    {
        private readonly List<Func<T, bool>> _handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return new Disposable(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        public bool Invoke(T args, Action<Exception> onError)
        {
            Func<T, bool>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            foreach (var handler in handlers)
            {
                try { if (handler(args)) return true; }
                catch (Exception e) { onError(e); }
            }
            return false;
        }
    }

    public sealed class NotificationService : INotificationService, INavigatingToPaymentScreenOperationContext
    {
        public readonly Handlers<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> Barcode = new Handlers<(string, IOrder, IOperationService, IViewManager)>();
        public readonly Notifier<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> Navigating = new Notifier<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public readonly Notifier<IScreen> Screen = new Notifier<IScreen>();
        public readonly Notifier<EntityChangedEventArgs<IOrder>> Order = new Notifier<EntityChangedEventArgs<IOrder>>();

        public IHandlersCollection<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned => Barcode;
        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => Navigating;
        public IObservable<IScreen> ScreenChanged => Screen;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Order;
    }

    public sealed class IntegrationService : IPluginIntegrationService
    {
        private readonly Host _host;
        private readonly string _name;

        public IntegrationService(Host host, string pluginName)
        {
            _host = host;
            _name = pluginName;
        }

        public string GetConfigsDirectoryPath() => Directory.CreateDirectory(Path.Combine(_host.DataDirectory, "PluginConfigs", _name)).FullName;

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            _host.AddButton(ButtonPlace.PluginsMenu, caption, (o, os) => callback((_host.View, _host.Printer)));

        public IDisposable AddButtonOnOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            _host.AddButton(ButtonPlace.OrderEditScreen, caption, (o, os) => callback((o, os, _host.View)));

        public IDisposable AddButtonOnPaymentScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
            _host.AddButton(ButtonPlace.PaymentScreen, caption, (o, os) => callback((o, os, _host.View)));
    }

    public sealed class ViewManager : IViewManager
    {
        private readonly Host _host;
        public ViewManager(Host host) => _host = host;

        public void ChangeProgressBarMessage(string message) => _host.Print("[progress] " + message);

        public bool ShowYesNoPopup(string title, string message) =>
            new[] { "y", "yes", "д", "да", "1", "true" }.Contains(_host.Ask($"[popup] {title}: {message} (yes/no)")?.Trim().ToLowerInvariant());

        public void ShowOkPopup(string title, string message) => _host.Print($"[popup] {title}: {message}");

        public void ShowErrorPopup(string message) => _host.Print("[error popup] " + message);

        public string ShowKeyboard(string title, string initialText = null, bool isMultiline = false, int maxTextLength = 1000, bool capitalize = false)
        {
            var answer = _host.Ask($"[keyboard] {title}" + (initialText == null ? "" : $" [{initialText}]"));
            if (string.IsNullOrEmpty(answer))
                return null;
            answer = answer.Length > maxTextLength ? answer.Substring(0, maxTextLength) : answer;
            return capitalize ? answer.ToUpperInvariant() : answer;
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            var answer = _host.Ask($"[chooser] {title}: " + string.Join("; ", items.Select((x, i) => $"{i}) {x}")));
            return int.TryParse(answer, out var index) && index >= 0 && index < items.Count ? index : -1;
        }
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        private readonly string _customData;
        public PaymentDataContext(string customData) => _customData = customData;
        public string GetCustomData() => _customData;
    }

    public sealed class EditSession : IEditSession
    {
        internal sealed class Op
        {
            public Guid OrderId;
            public int? Revision;
            public bool DataOnly;
            public Action<OrderState> Apply;
        }

        private static readonly OrderStatus[] Open = { OrderStatus.New, OrderStatus.Bill };
        internal readonly List<Op> Ops = new List<Op>();
        private readonly Host _host;
        private readonly int _moduleId;

        public EditSession(Host host, int moduleId)
        {
            _host = host;
            _moduleId = moduleId;
        }

        internal void Do(IOrderStub order, Action<OrderState> apply, bool dataOnly = false) =>
            Ops.Add(new Op { OrderId = order.Id, Revision = (order as IOrder)?.Revision, DataOnly = dataOnly, Apply = apply });

        private static void Require(OrderState s, params OrderStatus[] statuses)
        {
            if (!statuses.Contains(s.Status))
                throw new ConstraintViolationException($"Заказ №{s.Number} в статусе {s.Status}: операция недоступна");
        }

        private static PaymentState Payment(OrderState s, IPaymentItemStub item) =>
            s.Payments.FirstOrDefault(p => p.Id == item.Id) ?? throw new EntityNotFoundException($"Оплата {item.Id} не найдена в заказе №{s.Number}");

        public INewPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order)
        {
            var stub = new Stub(Guid.NewGuid());
            var type = _host.PaymentTypes.First(t => t.Id == paymentType.Id);
            var external = additionalData as ExternalPaymentItemAdditionalData;
            Do(order, s =>
            {
                Require(s, Open);
                s.Payments.Add(new PaymentState { Id = stub.Id, Type = type, Sum = sum, IsExternal = external != null, CustomData = external?.CustomData });
            });
            return stub;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            var p = Payment(s, paymentItem);
            if (p.IsProcessed)
                throw new ConstraintViolationException($"Оплата {p.Type.Name} уже проведена");
            p.Sum = sum;
        });

        public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            var p = Payment(s, paymentItem);
            if (p.IsProcessed)
                throw new ConstraintViolationException($"Оплата {p.Type.Name} уже проведена");
            s.Payments.Remove(p);
        });

        public void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            var p = Payment(s, paymentItem);
            if (!p.IsExternal)
                throw new ConstraintViolationException($"Оплата {p.Type.Name} не внешняя");
            s.Payments.Remove(p);
        });

        private void SetDiscount(IOrderStub order, IDiscountType discountType, Action<DiscountState> fill)
        {
            var type = _host.DiscountTypes.First(t => t.Id == discountType.Id);
            Do(order, s =>
            {
                Require(s, Open);
                var d = new DiscountState { Type = type };
                fill(d);
                s.Discounts.RemoveAll(x => x.Type == type);
                s.Discounts.Add(d);
            });
        }

        public void AddDiscount(IDiscountType discountType, IOrderStub order) => SetDiscount(order, discountType, d =>
        {
            if (d.Type.Percent == null)
                throw new ConstraintViolationException($"Скидка {d.Type.Name} задаётся суммой");
        });

        public void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrderStub order) =>
            SetDiscount(order, discountType, d => d.Sum = discountSum);

        public void AddFlexibleSumDiscount(IReadOnlyDictionary<Guid, decimal> discountSumByOrderItemId, IDiscountType discountType, IOrderStub order) =>
            SetDiscount(order, discountType, d => d.ByItem = discountSumByOrderItemId.ToDictionary(x => x.Key, x => x.Value));

        public void DeleteDiscount(IAppliedDiscountItem discountItem, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            if (s.Discounts.RemoveAll(d => d.Id == discountItem.Id) == 0)
                throw new EntityNotFoundException($"Скидка {discountItem.DiscountType?.Name} не найдена в заказе №{s.Number}");
        });

        public INewOrderItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order)
        {
            var stub = new Stub(Guid.NewGuid());
            var p = _host.Products.First(x => x.Id == product.Id);
            Do(order, s =>
            {
                Require(s, OrderStatus.New);
                s.Items.Add(new ItemState { Id = stub.Id, Product = p, Amount = amount });
            });
            return stub;
        }

        public void AddOrderModifierItem(decimal amount, IProduct modifier, IOrderItemStub productItem, IOrderStub order)
        {
            var p = _host.Products.First(x => x.Id == modifier.Id);
            Do(order, s =>
            {
                Require(s, OrderStatus.New);
                var item = s.Items.FirstOrDefault(i => i.Id == productItem.Id) ?? throw new EntityNotFoundException($"Позиция {productItem.Id} не найдена");
                item.Modifiers.Add(new ItemState { Product = p, Amount = amount });
            });
        }

        public void DeleteOrderItem(IOrderItemStub item, IOrderStub order) => Do(order, s =>
        {
            Require(s, OrderStatus.New);
            if (s.Items.RemoveAll(i => i.Id == item.Id) + s.Items.Sum(i => i.Modifiers.RemoveAll(m => m.Id == item.Id)) == 0)
                throw new EntityNotFoundException($"Позиция {item.Id} не найдена в заказе №{s.Number}");
        });

        public void AddClientToOrder(IClient client, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            _host.ClientView(client.Id);
            if (s.IsDelivery)
                s.DeliveryClientId = client.Id;
            else if (!s.CustomerIds.Contains(client.Id))
                s.CustomerIds.Add(client.Id);
        });

        public void RemoveOrderClient(IClient client, IOrderStub order) => Do(order, s =>
        {
            Require(s, Open);
            if (s.DeliveryClientId == client?.Id)
                s.DeliveryClientId = null;
            s.CustomerIds.RemoveAll(id => id == client?.Id);
        });

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
            Do(order, s => s.Data[key] = new ExternalData { Value = value, IsPublic = isPublic, ModuleId = _moduleId }, true);

        public void DeleteOrderExternalData(string key, IOrderStub order) => Do(order, s =>
        {
            if (s.Data.TryGetValue(key, out var data) && (data.IsPublic || data.ModuleId == _moduleId))
                s.Data.Remove(key);
        }, true);
    }

    public sealed class OperationService : IOperationService
    {
        private readonly Host _host;
        private readonly bool _privileged;
        public int ModuleId { get; }

        // privileged: handed over with a cashier action (it may edit the order opened on the screen).
        public OperationService(Host host, int moduleId, bool privileged)
        {
            _host = host;
            ModuleId = moduleId;
            _privileged = privileged;
        }

        private static void Check(ICredentials credentials)
        {
            if (!(credentials is Credentials))
                throw new AuthenticationException("Операция требует учётных данных пользователя (AuthenticateByPin)");
        }

        private void One(ICredentials credentials, Action<EditSession> edit)
        {
            var session = new EditSession(_host, ModuleId);
            edit(session);
            SubmitChanges(session, credentials);
        }

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Check(credentials);
            var ops = ((EditSession)editSession).Ops;
            lock (_host.Sync)
            {
                var staged = new List<(OrderState state, bool dataOnly)>();
                foreach (var group in ops.GroupBy(o => o.OrderId))
                {
                    if (!_host.Orders.TryGetValue(group.Key, out var state))
                        throw new EntityNotFoundException($"Заказ {group.Key} не найден");
                    if (!_privileged && _host.CurrentOrderId == group.Key)
                        throw new EntityAlreadyInUseException($"Заказ №{state.Number} открыт на кассе");
                    var stale = group.FirstOrDefault(o => !o.DataOnly && o.Revision != null && o.Revision != state.Revision);
                    if (stale != null)
                        throw new EntityModifiedException($"Заказ №{state.Number} изменён: ревизия {stale.Revision}, текущая {state.Revision}");
                    var copy = state.Copy();
                    foreach (var op in group)
                        op.Apply(copy);
                    staged.Add((copy, group.All(o => o.DataOnly)));
                }
                foreach (var (state, dataOnly) in staged)
                {
                    if (!dataOnly)
                        state.Revision++;
                    _host.Orders[state.Id] = state;
                    if (!dataOnly)
                        _host.QueueChanged(state);
                }
                ops.Clear();
            }
            _host.DrainChanges();
        }

        public IEditSession CreateEditSession() => new EditSession(_host, ModuleId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_host.Sync)
                return _host.Orders.TryGetValue(orderId, out var s) ? _host.Snapshot(s) : null;
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Заказ {orderId} не найден");

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false)
        {
            lock (_host.Sync)
                return _host.Orders.Values.Where(s => (includeDeleted || s.Status != OrderStatus.Deleted) && (includeDeliveryOrders || !s.IsDelivery))
                    .OrderBy(s => s.Number).Select(_host.Snapshot).ToList();
        }

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false) =>
            GetOrders(includeDeleted, true).OfType<IDeliveryOrder>().ToList();

        public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> editAction)
        {
            var id = _host.CurrentOrderId;
            if (id == null)
                return false;
            editAction((GetOrderById(id.Value), new OperationService(_host, ModuleId, true), _host.View));
            return true;
        }

        public NeedToSplitOrderResult NeedToSplitOrderBeforePayment(IOrderStub order)
        {
            lock (_host.Sync)
            {
                var groups = _host.Orders[order.Id].Items.GroupBy(i => i.Product.LegalEntity).Select(g => (IReadOnlyList<Guid>)g.Select(i => i.Id).ToList()).ToList();
                return new NeedToSplitOrderResult(groups.Count > 1 ? CheckSplitRequiredResult.Required : CheckSplitRequiredResult.NotRequired, groups);
            }
        }

        public IReadOnlyList<IProduct> GetActiveProducts() => _host.Products.ToList();
        public IReadOnlyList<IProductGroup> GetActiveProductGroups() => _host.Groups.ToList();
        public IProduct GetProductById(Guid productId) => _host.Products.FirstOrDefault(p => p.Id == productId) ?? throw new EntityNotFoundException($"Продукт {productId} не найден");

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _host.PaymentTypes.Where(t => t.IsActive).ToList();
        public string GetPaymentSystemKey(IPaymentType paymentType) => _host.PaymentTypes.FirstOrDefault(t => t.Id == paymentType?.Id)?.SystemKey;
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => _host.RegisterPaymentSystem(paymentProcessor, this);

        public void AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddPaymentItem(sum, additionalData, paymentType, order));
        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.ChangePaymentItemSum(sum, tipsSum, sumFromCard, paymentItem, order));
        public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.DeletePaymentItem(paymentItem, order));
        public void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.DeleteExternalPaymentItem(paymentItem, order));

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _host.DiscountTypes.Where(t => t.IsActive).ToList();
        public void AddDiscount(IDiscountType discountType, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddDiscount(discountType, order));
        public void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddFlexibleSumDiscount(discountSum, discountType, order));
        public void AddFlexibleSumDiscount(IReadOnlyDictionary<Guid, decimal> discountSumByOrderItemId, IDiscountType discountType, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddFlexibleSumDiscount(discountSumByOrderItemId, discountType, order));
        public void DeleteDiscount(IAppliedDiscountItem discountItem, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.DeleteDiscount(discountItem, order));

        public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddOrderProductItem(amount, product, order));
        public void DeleteOrderItem(IOrderItemStub item, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.DeleteOrderItem(item, order));

        public IClient CreateClient(Guid id, string name, IReadOnlyList<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            Check(credentials);
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber, PhoneList = (phones ?? new PhoneDto[0]).Select(p => new Contact { Value = p.PhoneValue, IsMain = p.IsMain }).ToList() };
            lock (_host.Sync)
            {
                if (_host.Clients.ContainsKey(id))
                    throw new ConstraintViolationException($"Клиент {id} уже существует");
                _host.Clients[id] = client;
            }
            _host.Print($"[host] создан клиент {name} {string.Join(",", client.PhoneList.Select(p => p.Value))} {cardNumber}");
            return client.Copy();
        }

        public IClient TryGetClientById(Guid clientId)
        {
            lock (_host.Sync)
                return _host.Clients.TryGetValue(clientId, out var c) ? c.Copy() : null;
        }

        public IClient GetClientById(Guid clientId) => _host.ClientView(clientId);

        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            bool Match(string value, bool digits = false)
            {
                if (value == null || searchValue == null) return false;
                var a = digits ? Host.Digits(value) : value.ToLowerInvariant();
                var b = digits ? Host.Digits(searchValue) : searchValue.ToLowerInvariant();
                return b.Length > 0 && (searchType == SearchType.Exact ? a == b : a.Contains(b));
            }
            lock (_host.Sync)
                return _host.Clients.Values.Where(c =>
                        fields.HasFlag(ClientFields.Name) && Match(c.Name)
                        || fields.HasFlag(ClientFields.CardNumber) && Match(c.CardNumber)
                        || fields.HasFlag(ClientFields.Phone) && c.PhoneList.Any(p => Match(p.Value, true))
                        || fields.HasFlag(ClientFields.Email) && c.EmailList.Any(p => Match(p.Value)))
                    .Select(c => (IClient)c.Copy()).ToList();
        }

        private void EditClient(IClient client, ICredentials credentials, Action<Client> edit)
        {
            Check(credentials);
            lock (_host.Sync)
                edit(_host.Clients.TryGetValue(client.Id, out var c) ? c : throw new EntityNotFoundException($"Клиент {client.Id} не найден"));
        }

        public void ChangeClientName(string name, IClient client, ICredentials credentials) => EditClient(client, credentials, c => c.Name = name);
        public void ChangeClientEmails(IReadOnlyList<EmailDto> emails, IClient client, ICredentials credentials) =>
            EditClient(client, credentials, c => c.EmailList = emails.Select(e => new Contact { Value = e.EmailValue, IsMain = e.IsMain }).ToList());
        public void ChangeClientPhones(IReadOnlyList<PhoneDto> phones, IClient client, ICredentials credentials) =>
            EditClient(client, credentials, c => c.PhoneList = phones.Select(e => new Contact { Value = e.PhoneValue, IsMain = e.IsMain }).ToList());

        public bool AddClientToOrder(IOrderStub order, IClient client, ICredentials credentials)
        {
            One(credentials, s => s.AddClientToOrder(client, order));
            return true;
        }

        public void RemoveOrderClient(IOrderStub order, IClient client, ICredentials credentials) =>
            One(credentials, s => s.RemoveOrderClient(client, order));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.AddOrderExternalData(key, value, isPublic, order));
        public void DeleteOrderExternalData(string key, IOrderStub order, ICredentials credentials) =>
            One(credentials, s => s.DeleteOrderExternalData(key, order));

        public string TryGetOrderExternalDataByKey(IOrderStub order, string key)
        {
            lock (_host.Sync)
                return _host.Orders.TryGetValue(order.Id, out var s) && s.Data.TryGetValue(key, out var d) && (d.IsPublic || d.ModuleId == ModuleId) ? d.Value : null;
        }

        public ICredentials AuthenticateByPin(string pin) =>
            new Credentials(_host.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Пользователь с таким пин-кодом не найден"));
        public IUser GetUser(ICredentials credentials) => (credentials as Credentials)?.User;
        public IRestaurant GetHostRestaurant() => _host.Restaurant;
        public ITerminal GetHostTerminal() => _host.Terminal;

        public void AddNotificationMessage(string message, TimeSpan? timeout = null) => _host.Message("notification", message);
        public void AddWarningMessage(string message, TimeSpan? timeout = null) => _host.Message("warning", message);
        public void AddErrorMessage(string message, TimeSpan? timeout = null) => _host.Message("error", message);

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler) =>
            _host.RegisterExternalOperation(ModuleId, serviceName, operationName, handler);
        public byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] data) =>
            _host.CallExternalOperation(moduleId, serviceName, operationName, data, "module-" + ModuleId);
    }
}
