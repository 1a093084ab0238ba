// Stand-in for iikoFront, the host POS program: seeded in-memory terminal, plug-in loading and the cashier's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace IikoFront;

public sealed class PluginSlot
{
    public string Name;
    public int ModuleId;
    public IFrontPlugin Instance;
    public OperationService Operations, Privileged;
    public NotificationService Notifications;
}

public sealed class Host : IDisposable
{
    internal readonly object Sync = new();
    internal readonly Dictionary<Guid, OrderState> Orders = new();
    internal readonly Dictionary<Guid, Client> Clients = new();
    public readonly List<ProductGroup> Groups = new();
    public readonly List<Product> Products = new();
    public readonly List<PaymentType> PaymentTypes = new();
    public readonly List<DiscountType> DiscountTypes = new();
    public readonly List<User> Users = new();
    public readonly Named Restaurant = new() { Name = "Coffee on Lenina" };
    public readonly Named Terminal = new() { Name = "Till 1", GroupName = "Hall" };
    public readonly Named PointOfSale = new() { Name = "Main till" };
    public readonly Named Printer = new() { Name = "Receipt printer" };
    public const int RestaurantId = 1;
    public const int YandexQuickPayModule = 21016318;

    public readonly ViewManager View;
    public readonly string DataDirectory;
    public readonly TextWriter Output;
    public readonly Queue<string> Answers = new();
    public readonly List<string> Messages = new();
    public Func<string> ReadAnswer;
    public User CurrentUser;
    public Guid? CurrentOrderId { get; private set; }
    public IScreen CurrentScreen { get; private set; } = new OrdersScreen();
    public IReadOnlyList<PluginSlot> Plugins => _plugins;
    public IOperationService Operations => _cashier;
    public IOrder CurrentOrder => CurrentOrderId is Guid id ? _cashier.TryGetOrderById(id) : null;

    private readonly List<PluginSlot> _plugins = new();
    private readonly OperationService _cashier;
    private readonly Dictionary<string, (IPaymentProcessor processor, OperationService os)> _processors = new();
    private readonly List<(int module, string service, string operation, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler)> _operations = new();
    private readonly List<(ButtonPlace place, string caption, Action<IOrder> action)> _buttons = new();
    private readonly Queue<OrderState> _changed = new();
    private bool _draining;
    private Thread _commandThread;
    private int _nextNumber = 1;

    public Host(string dataDirectory = null, TextWriter output = null)
    {
        DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "IikoFront");
        // iikoWaiter's server plug-in is installed here: its settings file, to which a loyalty plug-in adds its section.
        var waiterServerConfig = Path.Combine(DataDirectory, "PluginConfigs", "WaiterServer", "WaiterServerConfig.json");
        if (!File.Exists(waiterServerConfig))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(waiterServerConfig));
            File.WriteAllText(waiterServerConfig, "{}");
        }
        Output = output ?? Console.Out;
        View = new ViewManager(this);
        _cashier = new OperationService(this, -1, true);
        Users.Add(new User { Name = "Admin", Pin = "1111", IsAdmin = true });
        Users.Add(CurrentUser = new User { Name = "Cashier", Pin = "2222" });
        Users.Add(new User { Name = "SailPlay", Pin = "PLUGIN_USER_PIN" });
        var drinks = new ProductGroup { Name = "Напитки", LegalEntity = "Coffee Ltd" };
        var food = new ProductGroup { Name = "Еда", LegalEntity = "Coffee Ltd" };
        var extras = new ProductGroup { Name = "Добавки", Parent = drinks, LegalEntity = "Coffee Ltd" };
        var shop = new ProductGroup { Name = "Магазин", LegalEntity = "Beans Shop" };
        Groups.AddRange(new[] { drinks, food, extras, shop });
        void P(string number, string name, decimal price, ProductGroup group, bool modifier = false) =>
            Products.Add(new Product { Number = number, Name = name, Price = price, Parent = group, IsModifier = modifier });
        P("1", "Капучино", 180, drinks); P("2", "Латте", 200, drinks); P("3", "Американо", 150, drinks);
        P("10", "Круассан", 120, food); P("11", "Сэндвич", 250, food);
        P("100", "Сироп ванильный", 30, extras, true); P("101", "Сироп карамельный", 30, extras, true);
        P("20", "Кофе в зёрнах", 900, shop);
        // service dishes of a restaurant set up for the SailPlay plug-in (delivery orders): the promocode in the comment, the points write-off
        P("900", "Промокод SailPlay", 0, food); P("901", "Списание баллов SailPlay", 0, food);
        PaymentTypes.Add(new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash });
        PaymentTypes.Add(new PaymentType { Name = "Банковская карта", Kind = PaymentTypeKind.Card });
        PaymentTypes.Add(new PaymentType { Name = "Бонусы SailPlay", Kind = PaymentTypeKind.External, SystemKey = "sp_points" });
        PaymentTypes.Add(new PaymentType { Name = "Скидка SailPlay", Kind = PaymentTypeKind.Discount, SystemKey = "sp_discount" });
        PaymentTypes.Add(new PaymentType { Name = "Яндекс Пэй", Kind = PaymentTypeKind.External, SystemKey = "yandex_pay" });
        DiscountTypes.Add(new DiscountType { Name = "SailPlay" });
        var guest = new Client { Name = "Иван Петров", CardNumber = "7000001", BirthDate = new DateTime(1990, 5, 17) };
        guest.PhoneList.Add(new Contact { Value = "+79990000001", IsMain = true });
        guest.EmailList.Add(new Contact { Value = "ivan@example.com", IsMain = true });
        Clients[guest.Id] = guest;
        StartYandexQuickPay();
    }

    // Stand-in for the YandexQuickPay plug-in (module 21016318) installed on this terminal: the id of its payment type,
    // and AddTokenToOrder, which keeps a payment token with its open order and guest (private external data of the module).
    private void StartYandexQuickPay()
    {
        var yandex = new OperationService(this, YandexQuickPayModule, true);
        var paymentTypeId = PaymentTypes.First(t => t.SystemKey == "yandex_pay").Id;
        byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        RegisterExternalOperation(YandexQuickPayModule, "YandexQuickPay", "GetPaymentTypeId", _ => Json(paymentTypeId));
        RegisterExternalOperation(YandexQuickPayModule, "YandexQuickPay", "AddTokenToOrder", a =>
        {
            var token = JObject.Parse(Encoding.UTF8.GetString(a.data));
            var order = yandex.TryGetOrderById((Guid)token["order_id"]);
            if (order == null || order.Status > OrderStatus.Bill)
                return Json(new { IsSuccess = false, ErrorMessage = $"No open order {token["order_id"]}" });
            var session = new EditSession(this, YandexQuickPayModule);
            session.SetData("YandexQuickPay.token", (string)token["sale_token"], false, order);
            session.SetData("YandexQuickPay.guest", (string)token["client_id"] ?? "-", false, order);
            yandex.SubmitChanges(session, new Credentials(CurrentUser));
            Print($"[YandexQuickPay] token kept for order #{order.Number}");
            return Json(new { IsSuccess = true });
        });
    }

    internal static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
    internal IOrder Snapshot(OrderState s) => OrderView.Of(s, ClientView);
    internal Client ClientView(Guid id)
    {
        lock (Sync)
            return Clients.TryGetValue(id, out var c) ? c.Copy() : throw new EntityNotFoundException($"No client {id}");
    }

    public void Print(string text)
    {
        lock (Output)
        {
            Output.WriteLine(text);
            Output.Flush();
        }
    }

    public void Message(string kind, string text)
    {
        lock (Messages) Messages.Add($"{kind}: {text}");
        Print($"[{kind}] {text}");
    }

    private void Error(string where, Exception e)
    {
        e = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
        Print($"[host] {where} failed: {e.GetType().Name}: {e.Message}");
    }

    // A popup's answer: the queued answers first, then the typed input (only on the thread reading the commands).
    public string Ask(string prompt)
    {
        Print(prompt);
        string answer;
        lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : null;
        if (answer == null && ReadAnswer != null && Thread.CurrentThread == _commandThread)
            answer = ReadAnswer();
        Print("> " + (answer ?? "(no answer)"));
        return answer;
    }

    public IFrontPlugin LoadPlugin(string assemblyPath, int moduleId = 0)
    {
        var path = Path.GetFullPath(assemblyPath);
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var file = Path.Combine(Path.GetDirectoryName(path), new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        Type[] types;
        try
        {
            types = Assembly.LoadFrom(path).GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types.Where(t => t != null).ToArray();
            Print($"[host] {e.LoaderExceptions.Length} types did not load: {e.LoaderExceptions.FirstOrDefault()?.Message}");
        }
        return LoadPlugin(types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t))
                          ?? throw new InvalidOperationException($"No IFrontPlugin class in {path}"), moduleId);
    }

    // Constructs the start class with the services its constructor asks for: IOperationService, INotificationService, IPluginIntegrationService, IViewManager.
    public IFrontPlugin LoadPlugin(Type startClass, int moduleId = 0)
    {
        var slot = new PluginSlot { Name = startClass.Assembly.GetName().Name, ModuleId = moduleId, Notifications = new NotificationService() };
        slot.Operations = new OperationService(this, moduleId, false);
        slot.Privileged = new OperationService(this, moduleId, true);
        var services = new object[] { slot.Operations, slot.Notifications, new IntegrationService(this, slot.Name, slot.Privileged), View };
        var ctor = startClass.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
            .FirstOrDefault(c => c.GetParameters().All(p => services.Any(p.ParameterType.IsInstanceOfType)))
            ?? throw new InvalidOperationException($"{startClass} has no constructor taking iikoFront services");
        try
        {
            slot.Instance = (IFrontPlugin)ctor.Invoke(ctor.GetParameters().Select(p => services.First(p.ParameterType.IsInstanceOfType)).ToArray());
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        lock (_plugins) _plugins.Add(slot);
        Print($"[host] plug-in {startClass.FullName} started (module {moduleId})");
        return slot.Instance;
    }

    internal IDisposable RegisterPaymentSystem(IPaymentProcessor processor, int moduleId)
    {
        var key = processor.PaymentSystemKey;
        lock (_processors)
        {
            if (_processors.ContainsKey(key))
                throw new InvalidOperationException($"Payment system {key} is already registered");
            _processors[key] = (processor, new OperationService(this, moduleId, true));
        }
        Print($"[host] payment system {key} ({processor.PaymentSystemName}) registered");
        return new Disposable(() => { lock (_processors) _processors.Remove(key); });
    }

    private (IPaymentProcessor processor, OperationService os) Processor(IPaymentType type)
    {
        var key = PaymentTypes.First(t => t.Id == type.Id).SystemKey;
        lock (_processors)
            return key != null && _processors.TryGetValue(key, out var p) ? p : default;
    }

    // Tests register other plug-ins' operations here (e.g. YandexQuickPay, module 21016318).
    public IDisposable RegisterExternalOperation(int moduleId, string serviceName, string operationName, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler)
    {
        var entry = (moduleId, serviceName, operationName, handler);
        lock (_operations)
        {
            if (_operations.Any(o => o.module == moduleId && o.service == serviceName && o.operation == operationName))
                throw new InvalidOperationException($"Operation {serviceName}.{operationName} of module {moduleId} is already registered");
            _operations.Add(entry);
        }
        Print($"[host] external operation {serviceName}.{operationName} (module {moduleId}) registered");
        return new Disposable(() => { lock (_operations) _operations.Remove(entry); });
    }

    // A plug-in loaded without a module id (0) answers calls addressed to any module.
    public byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] data, string login = "host")
    {
        Func<(byte[], string, int, Guid), byte[]> handler;
        lock (_operations)
            handler = _operations.FirstOrDefault(o => (o.module == moduleId || o.module == 0) && o.service == serviceName && o.operation == operationName).handler
                      ?? throw new EntityNotFoundException($"Operation {serviceName}.{operationName} of module {moduleId} is not registered");
        Print($"[host] {login} calls {serviceName}.{operationName} of module {moduleId}");
        return handler((data, login, RestaurantId, Guid.NewGuid()));
    }

    internal IDisposable AddButton(ButtonPlace place, string caption, Action<IOrder> action)
    {
        var entry = (place, caption, action);
        lock (_buttons) _buttons.Add(entry);
        Print($"[host] button \"{caption}\" ({place})");
        return new Disposable(() => { lock (_buttons) _buttons.Remove(entry); });
    }

    internal void QueueChanged(OrderState state)
    {
        lock (_changed) _changed.Enqueue(state);
    }

    // OrderChanged is delivered after the change and never nested: a change made by a handler queues behind the current one.
    internal void DrainChanges()
    {
        lock (_changed)
        {
            if (_draining) return;
            _draining = true;
        }
        while (true)
        {
            OrderState state;
            lock (_changed)
            {
                if (_changed.Count == 0)
                {
                    _draining = false;
                    return;
                }
                state = _changed.Dequeue();
            }
            var args = new EntityChangedEventArgs<IOrder>(Snapshot(state));
            foreach (var slot in _plugins.ToList())
            {
                try { slot.Notifications.Order.Publish(args); }
                catch (Exception e) { Error("OrderChanged", e); }
            }
        }
    }

    private void ShowScreen(IScreen screen)
    {
        CurrentScreen = screen;
        Print("[screen] " + screen.GetType().Name);
        foreach (var slot in _plugins.ToList())
        {
            try { slot.Notifications.Screen.Publish(screen); }
            catch (Exception e) { Error("ScreenChanged", e); }
        }
    }

    private IOrder Current() => CurrentOrder ?? throw new InvalidOperationException("No open order (order, delivery or edit <number>)");

    private void Cashier(Action<EditSession, IOrder> edit, bool keepOpen = true)
    {
        var session = new EditSession(this, _cashier.ModuleId);
        var order = Current();
        edit(session, order);
        CurrentOrderId = keepOpen ? order.Id : null;
        try
        {
            _cashier.SubmitChanges(session, new Credentials(CurrentUser));
        }
        catch
        {
            CurrentOrderId = order.Id;
            throw;
        }
    }

    private void RequireScreen<T>(string what)
    {
        if (CurrentScreen is not T)
            throw new InvalidOperationException($"Open the {what} screen first");
    }

    private IOrder NewOrder(OrderState state)
    {
        lock (Sync)
        {
            state.Number = _nextNumber++;
            state.Waiter = CurrentUser;
            Orders[state.Id] = state;
            QueueChanged(state);
        }
        DrainChanges();
        return Edit(state.Number);
    }

    public IOrder CreateOrder() => NewOrder(new OrderState());

    public IDeliveryOrder CreateDeliveryOrder(string phone = null, string originName = null) =>
        (IDeliveryOrder)NewOrder(new OrderState { IsDelivery = true, OriginName = originName, DeliveryClientId = phone == null ? null : FindOrCreateClient(phone).Id });

    private IClient FindOrCreateClient(string phone, string name = null)
    {
        var credentials = new Credentials(CurrentUser);
        return _cashier.SearchClients(phone, credentials, SearchType.Exact, ClientFields.Phone).FirstOrDefault()
               ?? _cashier.CreateClient(Guid.NewGuid(), name ?? "Guest", new[] { new PhoneDto { PhoneValue = phone, IsMain = true } }, null, DateTime.Now, credentials);
    }

    // Opens an order (the current one by default) on the order edit screen.
    public IOrder Edit(int? number = null)
    {
        lock (Sync)
        {
            var state = number == null ? Orders[Current().Id] : Orders.Values.FirstOrDefault(o => o.Number == number) ?? throw new InvalidOperationException($"No order #{number}");
            EditSession.Require(state, OrderStatus.New, OrderStatus.Bill);
            CurrentOrderId = state.Id;
        }
        ShowScreen(new OrderEditScreen());
        return CurrentOrder;
    }

    public void Back()
    {
        CurrentOrderId = null;
        ShowScreen(new OrdersScreen());
    }

    public void AddProduct(string productNumber, decimal amount = 1, string comment = null)
    {
        RequireScreen<IOrderEditScreen>("order edit");
        var product = Products.FirstOrDefault(p => p.Number == productNumber && !p.IsModifier) ?? throw new InvalidOperationException($"No product {productNumber}");
        Cashier((s, o) => s.Do(o, st =>
        {
            EditSession.Require(st, OrderStatus.New);
            st.Items.Add(new ItemState { Product = product, Amount = amount, Comment = comment });
        }));
        Print($"[host] + {product.Name} x{amount} {comment}");
    }

    // Adds a modifier to the last product item.
    public void AddModifier(string modifierNumber, decimal amount = 1)
    {
        RequireScreen<IOrderEditScreen>("order edit");
        var modifier = Products.FirstOrDefault(p => p.Number == modifierNumber && p.IsModifier) ?? throw new InvalidOperationException($"No modifier {modifierNumber}");
        Cashier((s, o) => s.Do(o, st =>
        {
            EditSession.Require(st, OrderStatus.New);
            (st.Items.LastOrDefault() ?? throw new InvalidOperationException("No product items")).Modifiers.Add(new ItemState { Product = modifier, Amount = amount });
        }));
        Print($"[host] + {modifier.Name} x{amount}");
    }

    public void RemoveItem(int index)
    {
        RequireScreen<IOrderEditScreen>("order edit");
        Cashier((s, o) => s.DeleteOrderItem(o.Items.ElementAtOrDefault(index - 1) ?? throw new InvalidOperationException($"No item {index}"), o));
    }

    public void SetClient(string phone, string name = null)
    {
        var client = FindOrCreateClient(phone, name);
        Cashier((s, o) => s.SetClient(client, o, true));
        Print($"[host] guest {client.Name} added");
    }

    // The cashier scans a code on the order edit screen: plug-in handlers first, then product numbers.
    public bool Scan(string code)
    {
        RequireScreen<IOrderEditScreen>("order edit");
        var order = CurrentOrder;
        foreach (var slot in _plugins.ToList())
        {
            if (slot.Notifications.Barcode.Invoke((code, order, slot.Privileged, View), e => Error("OrderEditBarcodeScanned", e)))
            {
                Print($"[host] code taken by {slot.Name}");
                return true;
            }
        }
        if (Products.Any(p => p.Number == code && !p.IsModifier))
        {
            AddProduct(code);
            return true;
        }
        Print($"[host] code {code} not recognized");
        return false;
    }

    // NavigatingToPaymentScreen: a handler's exception (OperationCanceledException included) keeps the cashier on the order.
    public bool GoToPayment()
    {
        var order = Current();
        foreach (var slot in _plugins.ToList())
        {
            try
            {
                slot.Notifications.Navigating.Publish((order, PointOfSale, slot.Privileged, View, new NavigatingContext()));
            }
            catch (Exception e)
            {
                Error("NavigatingToPaymentScreen", e);
                return false;
            }
        }
        ShowScreen(new OrderPayScreen());
        Print(Describe(order.Id));
        return true;
    }

    private PaymentType PaymentTypeByName(string name) =>
        PaymentTypes.Where(t => t.IsActive).OrderBy(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || t.SystemKey == name ? 0 : 1)
            .FirstOrDefault(t => t.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase) || t.SystemKey == name || string.Equals(t.Kind.ToString(), name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"No payment type {name}");

    private static decimal Remaining(IOrder o) => Math.Max(0, o.ResultSum - o.Payments.Sum(p => p.Sum));

    // The cashier adds a payment (the rest of the sum by default); a plug-in payment system is asked first (CollectData).
    public IPaymentItem PayWith(string paymentTypeName, decimal? sum = null)
    {
        if (CurrentScreen is not IOrderPayScreen && !GoToPayment())
            return null;
        var type = PaymentTypeByName(paymentTypeName);
        var (processor, os) = Processor(type);
        var context = new PaymentDataContext(null);
        try
        {
            processor?.CollectData(CurrentOrderId.Value, type.Id, CurrentUser, Printer, View, context);
        }
        catch (Exception e)
        {
            Message("error", $"{type.Name}: {e.Message}");
            return null;
        }
        INewPaymentItemStub stub = null;
        Cashier((s, o) => stub = s.AddPaymentItem(sum ?? Remaining(o), null, type, o));
        var order = CurrentOrder;
        var item = order.Payments.First(p => p.Id == stub.Id);
        Print($"[host] payment {type.Name}: {item.Sum:0.00}");
        try { processor?.OnPaymentAdded(order, item, CurrentUser, os, Printer, View, context); }
        catch (Exception e) { Error("OnPaymentAdded", e); }
        return item;
    }

    public void DeletePayment(int index)
    {
        var order = Current();
        var item = order.Payments.ElementAtOrDefault(index - 1) ?? throw new InvalidOperationException($"No payment {index}");
        var (processor, os) = Processor(item.Type);
        processor?.OnPaymentDeleting(order, item, CurrentUser, os, Printer, View, new PaymentDataContext(((PaymentView)item).CustomData));
        Cashier((s, o) => { if (item.IsExternal) s.DeleteExternalPaymentItem(item, o); else s.DeletePaymentItem(item, o); });
    }

    // Prints the pre-check (status Bill) or cancels it.
    public void Bill(bool print = true)
    {
        Cashier((s, o) => s.Do(o, st =>
        {
            EditSession.Require(st, print ? OrderStatus.New : OrderStatus.Bill);
            st.Status = print ? OrderStatus.Bill : OrderStatus.New;
        }));
        Print(print ? "[host] pre-check\n" + Describe(CurrentOrderId.Value) : "[host] pre-check cancelled");
    }

    // Closes the current order: the rest is paid in cash, plug-in payment systems pay (silently when they allow), then Closed.
    public bool Close()
    {
        var order = Current();
        if (Remaining(order) > 0)
        {
            if (PayWith(PaymentTypes.First(t => t.Kind == PaymentTypeKind.Cash).Name) == null)
                return false;
            order = CurrentOrder;
        }
        var done = new List<(IPaymentProcessor processor, PaymentView item, Guid transaction)>();
        foreach (var item in order.Payments.Cast<PaymentView>().Where(p => !p.IsProcessed))
        {
            var (processor, os) = Processor(item.Type);
            if (processor == null) continue;
            var context = new PaymentDataContext(item.CustomData);
            var transaction = Guid.NewGuid();
            try
            {
                if (processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, context))
                    processor.PaySilently(item.Sum, order, item, transaction, PointOfSale, CurrentUser, Printer, context);
                else
                    processor.Pay(item.Sum, order, item, transaction, PointOfSale, CurrentUser, os, Printer, View, context);
                done.Add((processor, item, transaction));
            }
            catch (Exception e)
            {
                Message("error", $"Payment {item.Type.Name} failed: {e.Message}");
                foreach (var d in done)
                {
                    try { d.processor.EmergencyCancelPayment(d.item.Sum, order.Id, d.item.Type.Id, d.transaction, PointOfSale, CurrentUser, Printer, View, new PaymentDataContext(d.item.CustomData)); }
                    catch (Exception ce) { Error("EmergencyCancelPayment", ce); }
                }
                return false;
            }
        }
        var user = CurrentUser;
        Cashier((s, o) => s.Do(o, st =>
        {
            EditSession.Require(st, OrderStatus.New, OrderStatus.Bill);
            st.Payments.ForEach(p => p.IsProcessed = true);
            st.Status = OrderStatus.Closed;
            st.CloseTime = DateTime.Now;
            st.Cashier = user;
        }), false);
        Print($"[host] order #{order.Number} closed");
        Back();
        return true;
    }

    public void PressButton(string caption)
    {
        (ButtonPlace place, string caption, Action<IOrder> action) button;
        lock (_buttons)
            button = _buttons.OrderBy(b => string.Equals(b.caption, caption, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .FirstOrDefault(b => b.caption.IndexOf(caption, StringComparison.OrdinalIgnoreCase) >= 0);
        if (button.caption == null)
            throw new InvalidOperationException($"No button \"{caption}\"");
        if (button.place == ButtonPlace.OrderEditScreen) RequireScreen<IOrderEditScreen>("order edit");
        try { button.action(button.place == ButtonPlace.PluginsMenu ? null : CurrentOrder); }
        catch (Exception e) { Error("button " + button.caption, e); }
    }

    public string Describe(Guid orderId)
    {
        OrderState state;
        lock (Sync) state = Orders[orderId];
        var o = Snapshot(state);
        var sb = new StringBuilder($"Order #{o.Number} ({(o is IDeliveryOrder d ? "delivery " + d.OriginName : "hall")}) {o.Status}, sum {o.FullSum:0.00}, to pay {o.ResultSum:0.00}, revision {state.Revision}, id {o.Id}");
        var n = 0;
        foreach (var i in o.Items.Cast<ItemView>())
        {
            sb.Append($"\n  {++n}) [{i.Product.Number}] {i.Product.Name} x{i.Amount} = {i.Cost:0.00} -> {i.ResultSum:0.00} {i.Comment}");
            foreach (var m in i.AssignedModifiers.Cast<ModifierView>())
                sb.Append($"\n     + {m.Product.Name} x{m.Amount} = {m.Cost:0.00} -> {m.ResultSum:0.00}");
        }
        foreach (var x in o.Discounts.Cast<DiscountView>()) sb.Append($"\n  discount {x.DiscountType.Name}: {x.DiscountSum:0.00}");
        n = 0;
        foreach (var p in o.Payments.Cast<PaymentView>()) sb.Append($"\n  payment {++n}) {p.Type.Name}: {p.Sum:0.00}{(p.IsExternal ? " external" : "")}{(p.IsProcessed ? " processed" : "")}");
        var clients = o is IDeliveryOrder dd ? new[] { dd.Client }.Where(c => c != null) : o.CustomerIds.Select(ClientView);
        foreach (var c in clients) sb.Append($"\n  guest: {c.Name} {c.Phones.FirstOrDefault(p => p.IsMain)?.Value} {c.CardNumber}");
        foreach (var kv in state.Data) sb.Append($"\n  data {kv.Key} = {kv.Value.Value}{(kv.Value.IsPublic ? "" : " (private)")}");
        return sb.ToString();
    }

    private const string Help = "order | delivery [phone] [origin] | edit [number] | add <number> [amount] [comment] | mod <number> [amount] | del <index> | client <phone> [name] | data <key> <value> | scan <code> | pay | paywith <type> [sum] | unpay <index> | bill | unbill | close | back | button <caption> | buttons | show [number] | orders | menu | payments | clients | messages | answer <text> | extop <module> <service> <operation> [payload] | quit";

    // One typed cashier action; false on quit.
    public bool Execute(string line)
    {
        _commandThread = Thread.CurrentThread;
        var text = (line ?? "").Trim();
        var w = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        string Rest(int i) => w.Length > i ? string.Join(" ", w.Skip(i)) : null;
        bool IsNum(int i) => w.Length > i && decimal.TryParse(w[i].Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        decimal? Num(int i) => IsNum(i) ? decimal.Parse(w[i].Replace(',', '.'), CultureInfo.InvariantCulture) : null;
        try
        {
            switch (w[0].ToLowerInvariant())
            {
                case "quit": case "exit": return false;
                case "order": CreateOrder(); break;
                case "delivery": CreateDeliveryOrder(w.ElementAtOrDefault(1), Rest(2)); break;
                case "edit": Edit(w.Length > 1 ? int.Parse(w[1]) : null); break;
                case "add": AddProduct(w[1], Num(2) ?? 1, Rest(IsNum(2) ? 3 : 2)); break;
                case "mod": AddModifier(w[1], Num(2) ?? 1); break;
                case "del": RemoveItem(int.Parse(w[1])); break;
                case "client": SetClient(w[1], Rest(2)); break;
                case "data": Cashier((s, o) => s.SetData(w[1], Rest(2), true, o)); break; // a public entry, as another plug-in (iikoWaiter) writes it
                case "scan": Scan(text.Substring(4).Trim()); break;
                case "pay": GoToPayment(); break;
                case "paywith": PayWith(string.Join(" ", w.Skip(1).Take(w.Length - (IsNum(w.Length - 1) && w.Length > 2 ? 2 : 1))), w.Length > 2 ? Num(w.Length - 1) : null); break;
                case "unpay": DeletePayment(int.Parse(w[1])); break;
                case "bill": Bill(); break;
                case "unbill": Bill(false); break;
                case "close": Close(); break;
                case "back": Back(); break;
                case "button": PressButton(Rest(1)); break;
                case "buttons": lock (_buttons) _buttons.ForEach(b => Print($"{b.place}: {b.caption}")); break;
                case "show": Print(Describe(w.Length > 1 ? Orders.Values.First(o => o.Number == int.Parse(w[1])).Id : Current().Id)); break;
                case "orders": lock (Sync) Orders.Values.OrderBy(o => o.Number).ToList().ForEach(o => Print(Describe(o.Id))); break;
                case "menu": Products.ForEach(p => Print($"[{p.Number}] {p.Name} {p.Price:0.00} ({p.Parent.Name}{(p.IsModifier ? ", modifier" : "")})")); break;
                case "payments": PaymentTypes.ForEach(t => Print($"{t.Name} ({t.Kind}) key {t.SystemKey ?? "-"}{(Processor(t).processor != null ? ", plug-in payment system" : "")}")); break;
                case "clients": lock (Sync) Clients.Values.ToList().ForEach(c => Print($"{c.Name} {string.Join(",", c.PhoneList.Select(p => p.Value))} {c.CardNumber} {string.Join(",", c.EmailList.Select(p => p.Value))}")); break;
                case "messages": lock (Messages) Messages.ForEach(Print); break;
                case "answer": lock (Answers) Answers.Enqueue(Rest(1) ?? ""); break;
                case "extop":
                    var result = CallExternalOperation(int.Parse(w[1]), w[2], w[3], Encoding.UTF8.GetBytes(Rest(4) ?? ""));
                    Print("[host] result: " + (result == null ? "null" : Encoding.UTF8.GetString(result)));
                    break;
                default: Print(Help); break;
            }
        }
        catch (Exception e)
        {
            Error(w[0], e);
        }
        return true;
    }

    public void Dispose()
    {
        foreach (var slot in _plugins.ToList())
        {
            try { slot.Instance.Dispose(); }
            catch (Exception e) { Error("Dispose", e); }
        }
        _plugins.Clear();
    }
}
