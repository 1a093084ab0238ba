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

namespace IikoFront;

public sealed class Disposable : IDisposable
{
    private Action _action;
    public Disposable(Action action) => _action = action;
    public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
}

public sealed class Notifier<T> : IObservable<T>
{
    private readonly List<IObserver<T>> _observers = new();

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
    private readonly List<Func<T, bool>> _handlers = new();

    public IDisposable Subscribe(Func<T, bool> handler)
    {
        lock (_handlers) _handlers.Add(handler);
        return new Disposable(() => { lock (_handlers) _handlers.Remove(handler); });
    }

    // The first handler answering true takes the scan.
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

public sealed class NavigatingContext : INavigatingToPaymentScreenOperationContext { }

public sealed class NotificationService : INotificationService
{
    public readonly Handlers<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> Barcode = new();
    public readonly Notifier<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> Navigating = new();
    public readonly Notifier<IScreen> Screen = new();
    public readonly Notifier<EntityChangedEventArgs<IOrder>> Order = new();

    public IHandlersCollection<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned => Barcode;
    public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => Navigating;
    public IObservable<IScreen> ScreenChanged => Screen;
    public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Order;
}

public sealed class IntegrationService : IPluginIntegrationService
{
    private readonly Host _host;
    private readonly string _name;
    private readonly IOperationService _os;

    public IntegrationService(Host host, string pluginName, IOperationService privileged)
    {
        _host = host;
        _name = pluginName;
        _os = privileged;
    }

    public string GetConfigsDirectoryPath() => Directory.CreateDirectory(Path.Combine(_host.DataDirectory, "PluginConfigs", _name)).FullName;

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
        _host.AddButton(ButtonPlace.PluginsMenu, caption, _ => callback((_host.View, _host.Printer)));

    public IDisposable AddButtonOnOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) =>
        _host.AddButton(ButtonPlace.OrderEditScreen, caption, o => callback((o, _os, _host.View)));
}

public sealed class ViewManager : IViewManager
{
    private readonly Host _host;
    public ViewManager(Host host) => _host = host;

    /// <summary>
    /// This prints the message as a console line, unlike iikoFront, which shows it on a progress
    /// bar on the terminal screen.
    /// </summary>
    public void ChangeProgressBarMessage(string message) => _host.Print("[progress] " + message);

    /// <summary>
    /// The question is asked on the console rather than in a popup on the terminal as in iikoFront.
    /// Only the listed answers give true, in any letter case and with spaces trimmed, so any other
    /// reply or the end of input gives false.
    /// </summary>
    public bool ShowYesNoPopup(string title, string message) =>
        new[] { "y", "yes", "д", "да" }.Contains(_host.Ask($"[popup] {title}: {message} (yes/no)")?.Trim().ToLowerInvariant());

    public void ShowOkPopup(string title, string message) => _host.Print($"[popup] {title}: {message}");

    /// <summary>
    /// No on-screen keyboard is shown as in iikoFront. The text is read from the console and
    /// isMultiline is ignored. An empty or missing answer gives initialText back, and a longer
    /// answer is cut to maxTextLength.
    /// </summary>
    public string ShowKeyboard(string title, string initialText = null, bool isMultiline = false, int maxTextLength = 1000, bool capitalize = false)
    {
        var answer = _host.Ask($"[keyboard] {title}");
        if (string.IsNullOrEmpty(answer))
            return initialText;
        answer = answer.Length > maxTextLength ? answer.Substring(0, maxTextLength) : answer;
        return capitalize ? answer.ToUpperInvariant() : answer;
    }
}

public sealed class PaymentDataContext : IPaymentDataContext
{
    private readonly string _customData;
    public PaymentDataContext(string customData) => _customData = customData;
    public string GetCustomData() => _customData;
}

// Collects the changes; OperationService.SubmitChanges applies them to copies of the orders, all or nothing.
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
    internal readonly List<Op> Ops = new();
    private readonly Host _host;
    private readonly int _moduleId;

    public EditSession(Host host, int moduleId)
    {
        _host = host;
        _moduleId = moduleId;
    }

    internal void Do(IOrderStub order, Action<OrderState> apply, bool dataOnly = false) =>
        Ops.Add(new Op { OrderId = order.Id, Revision = (order as OrderView)?.Revision, DataOnly = dataOnly, Apply = apply });

    internal static void Require(OrderState s, params OrderStatus[] statuses)
    {
        if (!statuses.Contains(s.Status))
            throw new ConstraintViolationException($"Order #{s.Number} is {s.Status}");
    }

    private static PaymentState Payment(OrderState s, IPaymentItemStub item) =>
        s.Payments.FirstOrDefault(p => p.Id == item.Id) ?? throw new EntityNotFoundException($"No payment {item.Id} in order #{s.Number}");

    private void EditPayment(IPaymentItemStub item, IOrderStub order, Action<OrderState, PaymentState> edit) => Do(order, s =>
    {
        Require(s, Open);
        var p = Payment(s, item);
        if (p.IsProcessed)
            throw new ConstraintViolationException($"Payment {p.Type.Name} is already processed");
        edit(s, p);
    });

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

    public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order) =>
        EditPayment(paymentItem, order, (s, p) => p.Sum = sum);

    public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order) =>
        EditPayment(paymentItem, order, (s, p) => s.Payments.Remove(p));

    public void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order) => EditPayment(paymentItem, order, (s, p) =>
    {
        if (!p.IsExternal)
            throw new ConstraintViolationException($"Payment {p.Type.Name} is not external");
        s.Payments.Remove(p);
    });

    public void AddFlexibleSumDiscount(IReadOnlyDictionary<Guid, decimal> discountSumByOrderItemId, IDiscountType discountType, IOrderStub order)
    {
        var type = _host.DiscountTypes.First(t => t.Id == discountType.Id);
        var sums = discountSumByOrderItemId.ToDictionary(x => x.Key, x => x.Value);
        Do(order, s =>
        {
            Require(s, Open);
            s.Discounts.RemoveAll(x => x.Type == type);
            s.Discounts.Add(new DiscountState { Type = type, ByItem = sums });
        });
    }

    public void DeleteDiscount(IAppliedDiscountItem discountItem, IOrderStub order) => Do(order, s =>
    {
        Require(s, Open);
        if (s.Discounts.RemoveAll(d => d.Id == discountItem.Id) == 0)
            throw new EntityNotFoundException($"No discount {discountItem.DiscountType?.Name} in order #{s.Number}");
    });

    public void DeleteOrderItem(IOrderItemStub item, IOrderStub order) => Do(order, s =>
    {
        Require(s, OrderStatus.New);
        if (s.Items.RemoveAll(i => i.Id == item.Id) + s.Items.Sum(i => i.Modifiers.RemoveAll(m => m.Id == item.Id)) == 0)
            throw new EntityNotFoundException($"No item {item.Id} in order #{s.Number}");
    });

    internal void SetClient(IClient client, IOrderStub order, bool add) => Do(order, s =>
    {
        Require(s, Open);
        _host.ClientView(client.Id);
        if (s.IsDelivery)
            s.DeliveryClientId = add ? client.Id : s.DeliveryClientId == client.Id ? null : s.DeliveryClientId;
        else if (!add)
            s.CustomerIds.Remove(client.Id);
        else if (!s.CustomerIds.Contains(client.Id))
            s.CustomerIds.Add(client.Id);
    });

    internal void SetData(string key, string value, bool isPublic, IOrderStub order) => Do(order, s =>
    {
        if (value != null)
            s.Data[key] = new ExternalData { Value = value, IsPublic = isPublic, ModuleId = _moduleId };
        else if (s.Data.TryGetValue(key, out var data) && (data.IsPublic || data.ModuleId == _moduleId))
            s.Data.Remove(key);
    }, true);
}

public sealed class OperationService : IOperationService
{
    private readonly Host _host;
    private readonly bool _privileged;
    public int ModuleId { get; }

    // privileged: handed over with a cashier action, it may edit the order opened on the screen.
    public OperationService(Host host, int moduleId, bool privileged)
    {
        _host = host;
        ModuleId = moduleId;
        _privileged = privileged;
    }

    private static void Check(ICredentials credentials)
    {
        if (credentials is not Credentials)
            throw new AuthenticationException("Credentials from AuthenticateByPin required");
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
                    throw new EntityNotFoundException($"No order {group.Key}");
                if (!_privileged && _host.CurrentOrderId == group.Key && !group.All(o => o.DataOnly))
                    throw new EntityAlreadyInUseException($"Order #{state.Number} is open on the terminal");
                var stale = group.FirstOrDefault(o => !o.DataOnly && o.Revision != null && o.Revision != state.Revision);
                if (stale != null)
                    throw new EntityModifiedException($"Order #{state.Number} changed: revision {stale.Revision}, now {state.Revision}");
                var copy = state.Copy();
                foreach (var op in group)
                    op.Apply(copy);
                staged.Add((copy, group.All(o => o.DataOnly)));
            }
            foreach (var (state, dataOnly) in staged)
            {
                _host.Orders[state.Id] = state;
                if (!dataOnly)
                {
                    state.Revision++;
                    _host.QueueChanged(state);
                }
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

    public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"No order {orderId}");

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

    // Items of different legal entities are paid as separate orders.
    public NeedToSplitOrderResult NeedToSplitOrderBeforePayment(IOrderStub order)
    {
        lock (_host.Sync)
            return new NeedToSplitOrderResult(_host.Orders[order.Id].Items.Select(i => (i.Product.Parent as ProductGroup)?.LegalEntity).Distinct().Count() > 1
                ? CheckSplitRequiredResult.Required : CheckSplitRequiredResult.NotRequired);
    }

    public IReadOnlyList<IProduct> GetActiveProducts() => _host.Products.ToList();
    public IReadOnlyList<IProductGroup> GetActiveProductGroups() => _host.Groups.ToList();

    public IReadOnlyList<IPaymentType> GetPaymentTypes() => _host.PaymentTypes.Where(t => t.IsActive).ToList();
    public string GetPaymentSystemKey(IPaymentType paymentType) => _host.PaymentTypes.FirstOrDefault(t => t.Id == paymentType?.Id)?.SystemKey;
    public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => _host.RegisterPaymentSystem(paymentProcessor, ModuleId);

    public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
        One(credentials, s => s.ChangePaymentItemSum(sum, tipsSum, sumFromCard, paymentItem, order));
    public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
        One(credentials, s => s.DeletePaymentItem(paymentItem, order));
    public void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials) =>
        One(credentials, s => s.DeleteExternalPaymentItem(paymentItem, order));

    public IReadOnlyList<IDiscountType> GetDiscountTypes() => _host.DiscountTypes.Where(t => t.IsActive).ToList();

    public IClient CreateClient(Guid id, string name, IReadOnlyList<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
    {
        Check(credentials);
        var client = new Client { Id = id, Name = name, CardNumber = cardNumber, PhoneList = (phones ?? new PhoneDto[0]).Select(p => new Contact { Value = p.PhoneValue, IsMain = p.IsMain }).ToList() };
        lock (_host.Sync)
        {
            if (_host.Clients.ContainsKey(id))
                throw new ConstraintViolationException($"Client {id} exists");
            _host.Clients[id] = client;
        }
        _host.Print($"[host] client created: {name} {string.Join(",", client.PhoneList.Select(p => p.Value))} {cardNumber}");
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
            if (value == null || string.IsNullOrEmpty(searchValue)) return false;
            var a = digits ? Host.Digits(value) : value.ToLowerInvariant();
            var b = digits ? Host.Digits(searchValue) : searchValue.ToLowerInvariant();
            return b.Length > 0 && a == b;
        }
        lock (_host.Sync)
            return _host.Clients.Values.Where(c =>
                    fields.HasFlag(ClientFields.CardNumber) && Match(c.CardNumber)
                    || fields.HasFlag(ClientFields.Phone) && c.PhoneList.Any(p => Match(p.Value, true)))
                .Select(c => (IClient)c.Copy()).ToList();
    }

    private void EditClient(IClient client, ICredentials credentials, Action<Client> edit)
    {
        Check(credentials);
        lock (_host.Sync)
            edit(_host.Clients.TryGetValue(client.Id, out var c) ? c : throw new EntityNotFoundException($"No client {client.Id}"));
    }

    public void ChangeClientName(string name, IClient client, ICredentials credentials) => EditClient(client, credentials, c => c.Name = name);
    public void ChangeClientEmails(IReadOnlyList<EmailDto> emails, IClient client, ICredentials credentials) =>
        EditClient(client, credentials, c => c.EmailList = emails.Select(e => new Contact { Value = e.EmailValue, IsMain = e.IsMain }).ToList());

    public bool AddClientToOrder(IOrderStub order, IClient client, ICredentials credentials)
    {
        One(credentials, s => s.SetClient(client, order, true));
        return true;
    }

    public void RemoveOrderClient(IOrderStub order, IClient client, ICredentials credentials) => One(credentials, s => s.SetClient(client, order, false));

    public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials) =>
        One(credentials, s => s.SetData(key, value ?? "", isPublic, order));
    public void DeleteOrderExternalData(string key, IOrderStub order, ICredentials credentials) =>
        One(credentials, s => s.SetData(key, null, false, order));

    // Private data is seen by the plug-in (module) that wrote it only.
    public string TryGetOrderExternalDataByKey(IOrderStub order, string key)
    {
        lock (_host.Sync)
            return _host.Orders.TryGetValue(order.Id, out var s) && s.Data.TryGetValue(key, out var d) && (d.IsPublic || d.ModuleId == ModuleId) ? d.Value : null;
    }

    public ICredentials AuthenticateByPin(string pin) =>
        new Credentials(_host.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("No user with this pin"));
    public IUser GetUser(ICredentials credentials) => (credentials as Credentials)?.User;
    public IRestaurant GetHostRestaurant() => _host.Restaurant;
    public ITerminal GetHostTerminal() => _host.Terminal;

    /// <summary>
    /// Here the timeout is ignored and the text only goes to the host's message output, unlike
    /// iikoFront, which shows the message on the terminal screen and hides it when the timeout
    /// ends.
    /// </summary>
    public void AddNotificationMessage(string message, TimeSpan? timeout = null) => _host.Message("notification", message);
    public void AddWarningMessage(string message, TimeSpan? timeout = null) => _host.Message("warning", message);
    public void AddErrorMessage(string message, TimeSpan? timeout = null) => _host.Message("error", message);

    public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler) =>
        _host.RegisterExternalOperation(ModuleId, serviceName, operationName, handler);
    public byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] data) =>
        _host.CallExternalOperation(moduleId, serviceName, operationName, data, "module-" + ModuleId);
}
