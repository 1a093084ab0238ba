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
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;

namespace IikoFront
{
    public sealed class PluginSlot
    {
        public string Name;
        public int ModuleId;
        public IFrontPlugin Instance;
        public OperationService Operations, Privileged;
        public NotificationService Notifications;
        public IntegrationService Integration;
    }

    public sealed class Host : IDisposable
    {
        internal readonly object Sync = new object();
        internal readonly Dictionary<Guid, OrderState> Orders = new Dictionary<Guid, OrderState>();
        internal readonly Dictionary<Guid, Client> Clients = new Dictionary<Guid, Client>();
        public readonly List<ProductGroup> Groups = new List<ProductGroup>();
        public readonly List<Product> Products = new List<Product>();
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>();
        public readonly List<DiscountType> DiscountTypes = new List<DiscountType>();
        public readonly List<User> Users = new List<User>();
        public readonly Named Restaurant = new Named { Name = "Кофейня на Ленина" };
        public readonly Named Terminal = new Named { Name = "Касса 1", GroupName = "Зал" };
        public readonly Named PointOfSale = new Named { Name = "Основная касса" };
        public readonly Named Printer = new Named { Name = "Принтер чеков" };
        public const int RestaurantId = 1;

        public readonly ViewManager View;
        public readonly string DataDirectory;
        public readonly TextWriter Output;
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<string> Messages = new List<string>();
        public Func<string> ReadAnswer;
        public User CurrentUser;
        public Guid? CurrentOrderId { get; private set; }
        public IScreen CurrentScreen { get; private set; } = new OrdersScreen();
        public IReadOnlyList<PluginSlot> Plugins => _plugins;
        public IOperationService Operations => _cashier;

        private readonly List<PluginSlot> _plugins = new List<PluginSlot>();
        private readonly OperationService _cashier;
        private readonly Dictionary<string, (IPaymentProcessor processor, OperationService os)> _processors = new Dictionary<string, (IPaymentProcessor, OperationService)>();
        private readonly List<(int moduleId, string service, string operation, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler)> _operations = new List<(int, string, string, Func<(byte[], string, int, Guid), byte[]>)>();
        private readonly List<(ButtonPlace place, string caption, Action<IOrder> action)> _buttons = new List<(ButtonPlace, string, Action<IOrder>)>();
        private readonly Queue<OrderState> _changed = new Queue<OrderState>();
        private bool _draining;
        private Thread _commandThread;
        private int _nextNumber = 1;

        public Host(string dataDirectory = null, TextWriter output = null)
        {
            DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "IikoFront");
            Output = output ?? Console.Out;
            View = new ViewManager(this);
            _cashier = new OperationService(this, -1, true);
            Users.Add(new User { Name = "Администратор", Pin = "1111", IsAdmin = true });
            Users.Add(CurrentUser = new User { Name = "Кассир", Pin = "2222" });
            Users.Add(new User { Name = "SailPlay", Pin = "PLUGIN_USER_PIN" });
            var drinks = new ProductGroup { Name = "Напитки", LegalEntity = "ООО Кофейня" };
            var food = new ProductGroup { Name = "Еда", LegalEntity = "ООО Кофейня" };
            var extras = new ProductGroup { Name = "Добавки", LegalEntity = "ООО Кофейня" };
            var shop = new ProductGroup { Name = "Магазин", LegalEntity = "ИП Зерно" };
            Groups.AddRange(new[] { drinks, food, extras, shop });
            void P(string number, string name, decimal price, ProductGroup group, bool modifier = false) =>
                Products.Add(new Product { Number = number, Name = name, Price = price, Parent = group, IsModifier = modifier });
            P("1", "Капучино", 180, drinks); P("2", "Латте", 200, drinks); P("3", "Американо", 150, drinks);
            P("10", "Круассан", 120, food); P("11", "Сэндвич с курицей", 250, food);
            P("100", "Сироп ванильный", 30, extras, true); P("101", "Сироп карамельный", 30, extras, true);
            P("20", "Кофе в зёрнах 250 г", 900, shop);
            PaymentTypes.Add(new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash });
            PaymentTypes.Add(new PaymentType { Name = "Банковская карта", Kind = PaymentTypeKind.Card });
            PaymentTypes.Add(new PaymentType { Name = "Бонусы SailPlay", Kind = PaymentTypeKind.External, SystemKey = "sp_points" });
            PaymentTypes.Add(new PaymentType { Name = "Скидка SailPlay", Kind = PaymentTypeKind.Discount, SystemKey = "sp_discount" });
            PaymentTypes.Add(new PaymentType { Name = "Яндекс Пэй", Kind = PaymentTypeKind.External, SystemKey = "yandex_pay" });
            DiscountTypes.Add(new DiscountType { Name = "SailPlay" });
            DiscountTypes.Add(new DiscountType { Name = "Скидка 10%", Percent = 10 });
            var guest = new Client { Name = "Иван Петров", CardNumber = "7000001", BirthDate = new DateTime(1990, 5, 17) };
            guest.PhoneList.Add(new Contact { Value = "+79990000001", IsMain = true });
            guest.EmailList.Add(new Contact { Value = "ivan@example.com", IsMain = true });
            Clients[guest.Id] = guest;
        }

        internal Credentials CashierCredentials => new Credentials(CurrentUser);
        internal static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
        internal IOrder Snapshot(OrderState s) => OrderView.Of(s, ClientView);
        internal Client ClientView(Guid id)
        {
            lock (Sync)
                return Clients.TryGetValue(id, out var c) ? c.Copy() : throw new EntityNotFoundException($"Клиент {id} не найден");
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
            e = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
            Print($"[host] ошибка в {where}: {e.GetType().Name}: {e.Message}");
        }

        // A popup's answer: the queued answers first, then the typed input (only on the thread reading the commands).
        public string Ask(string prompt)
        {
            Print(prompt);
            string answer;
            lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : null;
            if (answer == null && ReadAnswer != null && Thread.CurrentThread == _commandThread)
                answer = ReadAnswer();
            Print("> " + (answer ?? "(нет ответа)"));
            return answer;
        }

        public IFrontPlugin LoadPlugin(string assemblyPath, int moduleId = 0)
        {
            var path = Path.GetFullPath(assemblyPath);
            var dir = Path.GetDirectoryName(path);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var file = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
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
                Print($"[host] {e.LoaderExceptions.Length} типов не загрузились: {e.LoaderExceptions.FirstOrDefault()?.Message}");
            }
            var type = types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t))
                       ?? throw new InvalidOperationException($"В {path} нет класса, реализующего IFrontPlugin");
            return LoadPlugin(type, moduleId);
        }

        // Constructs the start class with the services its constructor asks for (IOperationService, INotificationService, IPluginIntegrationService, IViewManager).
        public IFrontPlugin LoadPlugin(Type startClass, int moduleId = 0)
        {
            var slot = new PluginSlot { Name = startClass.Assembly.GetName().Name, ModuleId = moduleId, Notifications = new NotificationService() };
            slot.Operations = new OperationService(this, moduleId, false);
            slot.Privileged = new OperationService(this, moduleId, true);
            slot.Integration = new IntegrationService(this, slot.Name, slot.Privileged);
            var services = new object[] { slot.Operations, slot.Notifications, slot.Integration, View };
            var ctor = startClass.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => services.Any(p.ParameterType.IsInstanceOfType)))
                ?? throw new InvalidOperationException($"У {startClass} нет конструктора из сервисов iikoFront");
            try
            {
                slot.Instance = (IFrontPlugin)ctor.Invoke(ctor.GetParameters().Select(p => services.First(p.ParameterType.IsInstanceOfType)).ToArray());
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            lock (_plugins) _plugins.Add(slot);
            Print($"[host] плагин {startClass.FullName} запущен (модуль {moduleId})");
            return slot.Instance;
        }

        internal IDisposable RegisterPaymentSystem(IPaymentProcessor processor, OperationService os)
        {
            var key = processor.PaymentSystemKey;
            lock (_processors)
            {
                if (_processors.ContainsKey(key))
                    throw new InvalidOperationException($"Платёжная система {key} уже зарегистрирована");
                _processors[key] = (processor, new OperationService(this, os.ModuleId, true));
            }
            Print($"[host] зарегистрирована платёжная система {key} ({processor.PaymentSystemName})");
            return new Disposable(() => { lock (_processors) _processors.Remove(key); });
        }

        private (IPaymentProcessor processor, OperationService os) Processor(IPaymentType type)
        {
            var key = PaymentTypes.First(t => t.Id == type.Id).SystemKey;
            lock (_processors)
                return key != null && _processors.TryGetValue(key, out var p) ? p : default;
        }

        public IDisposable RegisterExternalOperation(int moduleId, string serviceName, string operationName, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler)
        {
            var entry = (moduleId, serviceName, operationName, handler);
            lock (_operations)
            {
                if (_operations.Any(o => o.moduleId == moduleId && o.service == serviceName && o.operation == operationName))
                    throw new InvalidOperationException($"Операция {serviceName}.{operationName} модуля {moduleId} уже зарегистрирована");
                _operations.Add(entry);
            }
            Print($"[host] зарегистрирована внешняя операция {serviceName}.{operationName} (модуль {moduleId})");
            return new Disposable(() => { lock (_operations) _operations.Remove(entry); });
        }

        public byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] data, string login = "host")
        {
            Func<(byte[], string, int, Guid), byte[]> handler;
            lock (_operations)
                handler = _operations.FirstOrDefault(o => (o.moduleId == moduleId || o.moduleId == 0) && o.service == serviceName && o.operation == operationName).handler
                          ?? throw new ExternalOperationNotFoundException($"Операция {serviceName}.{operationName} модуля {moduleId} не зарегистрирована");
            Print($"[host] вызов внешней операции {serviceName}.{operationName} модуля {moduleId} от {login}");
            return handler((data, login, RestaurantId, Guid.NewGuid()));
        }

        internal IDisposable AddButton(ButtonPlace place, string caption, Action<IOrder> action)
        {
            var entry = (place, caption, action);
            lock (_buttons) _buttons.Add(entry);
            Print($"[host] кнопка «{caption}» ({place})");
            return new Disposable(() => { lock (_buttons) _buttons.Remove(entry); });
        }

        internal void QueueChanged(OrderState state)
        {
            lock (_changed) _changed.Enqueue(state);
        }

        // OrderChanged is delivered after the change, never nested: a change made by a handler is queued behind the current one.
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
                var args = new EntityChangedEventArgs<IOrder>(Snapshot(state), state.Revision == 0 ? EntityEventType.Created : EntityEventType.Updated);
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

        private OrderState Current()
        {
            lock (Sync)
                return CurrentOrderId is Guid id ? Orders[id] : throw new InvalidOperationException("Нет открытого заказа (order, delivery или edit <номер>)");
        }

        public IOrder CurrentOrder => CurrentOrderId is Guid id ? _cashier.TryGetOrderById(id) : null;

        private void Cashier(Action<EditSession, IOrder> edit)
        {
            var session = new EditSession(this, _cashier.ModuleId);
            edit(session, _cashier.GetOrderById(Current().Id));
            _cashier.SubmitChanges(session, CashierCredentials);
        }

        private void RequireScreen<T>(string what)
        {
            if (!(CurrentScreen is T))
                throw new InvalidOperationException($"Действие доступно на экране {what}");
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
            (IDeliveryOrder)NewOrder(new OrderState { IsDelivery = true, OriginName = originName, DeliveryClientId = phone == null ? (Guid?)null : FindOrCreateClient(phone).Id });

        private Client FindOrCreateClient(string phone, string name = null)
        {
            var found = _cashier.SearchClients(phone, CashierCredentials, SearchType.Exact, ClientFields.Phone).FirstOrDefault();
            return (Client)(found ?? _cashier.CreateClient(Guid.NewGuid(), name ?? "Гость", new[] { new Resto.Front.Api.Data.Brd.PhoneDto { PhoneValue = phone, IsMain = true } }, null, DateTime.Now, CashierCredentials));
        }

        public IOrder Edit(int? number = null)
        {
            lock (Sync)
            {
                var state = number == null ? Current() : Orders.Values.FirstOrDefault(o => o.Number == number) ?? throw new InvalidOperationException($"Заказ №{number} не найден");
                if (state.Status != OrderStatus.New && state.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Заказ №{state.Number} в статусе {state.Status}");
                CurrentOrderId = state.Id;
            }
            var order = CurrentOrder;
            ShowScreen(new OrderEditScreen { Order = order });
            return order;
        }

        public void Back()
        {
            CurrentOrderId = null;
            ShowScreen(new OrdersScreen());
        }

        public void AddProduct(string productNumber, decimal amount = 1)
        {
            RequireScreen<IOrderEditScreen>("редактирования заказа (edit)");
            var product = Products.FirstOrDefault(p => p.Number == productNumber && !p.IsModifier) ?? throw new InvalidOperationException($"Нет блюда с номером {productNumber}");
            Cashier((s, o) => s.AddOrderProductItem(amount, product, o));
            Print($"[host] + {product.Name} x{amount}");
        }

        public void AddModifier(string modifierNumber, decimal amount = 1)
        {
            RequireScreen<IOrderEditScreen>("редактирования заказа (edit)");
            var modifier = Products.FirstOrDefault(p => p.Number == modifierNumber && p.IsModifier) ?? throw new InvalidOperationException($"Нет модификатора с номером {modifierNumber}");
            Cashier((s, o) => s.AddOrderModifierItem(amount, modifier, o.Items.LastOrDefault() ?? throw new InvalidOperationException("В заказе нет блюд"), o));
            Print($"[host] + {modifier.Name} x{amount}");
        }

        public void RemoveItem(int index)
        {
            RequireScreen<IOrderEditScreen>("редактирования заказа (edit)");
            Cashier((s, o) => s.DeleteOrderItem(o.Items.ElementAtOrDefault(index - 1) ?? throw new InvalidOperationException($"Нет позиции {index}"), o));
        }

        public void SetClient(string phone, string name = null)
        {
            var client = FindOrCreateClient(phone, name);
            Cashier((s, o) => s.AddClientToOrder(client, o));
            Print($"[host] гость {client.Name} добавлен в заказ");
        }

        // The cashier scans a code on the order edit screen: plug-in handlers first, then product numbers.
        public bool Scan(string code)
        {
            RequireScreen<IOrderEditScreen>("редактирования заказа (edit)");
            var order = CurrentOrder;
            foreach (var slot in _plugins.ToList())
            {
                if (slot.Notifications.Barcode.Invoke((code, order, slot.Privileged, View), e => Error("OrderEditBarcodeScanned", e)))
                {
                    Print($"[host] код обработан плагином {slot.Name}");
                    return true;
                }
            }
            if (Products.Any(p => p.Number == code && !p.IsModifier))
            {
                AddProduct(code);
                return true;
            }
            Print($"[host] код {code} не распознан");
            return false;
        }

        public bool GoToPayment()
        {
            var order = CurrentOrder ?? throw new InvalidOperationException("Нет открытого заказа");
            foreach (var slot in _plugins.ToList())
            {
                try
                {
                    slot.Notifications.Navigating.Publish((order, PointOfSale, slot.Privileged, View, new NavigatingContext()));
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException) Print("[host] переход к оплате отменён плагином");
                    else Error("NavigatingToPaymentScreen", e);
                    return false;
                }
            }
            ShowScreen(new OrderPayScreen { Order = CurrentOrder });
            Print(Describe(CurrentOrderId.Value));
            return true;
        }

        private PaymentType PaymentTypeByName(string name) =>
            PaymentTypes.FirstOrDefault(t => t.IsActive && (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || t.SystemKey == name))
            ?? PaymentTypes.FirstOrDefault(t => t.IsActive && string.Equals(t.Kind.ToString(), name, StringComparison.OrdinalIgnoreCase))
            ?? PaymentTypes.FirstOrDefault(t => t.IsActive && t.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Нет типа оплаты {name}");

        private static decimal Remaining(IOrder o) => Math.Max(0, o.ResultSum - o.Payments.Sum(p => p.Sum));

        public IPaymentItem PayWith(string paymentTypeName, decimal? sum = null)
        {
            if (!(CurrentScreen is IOrderPayScreen) && !GoToPayment())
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
            Resto.Front.Api.Editors.Stubs.INewPaymentItemStub stub = null;
            Cashier((s, o) => stub = s.AddPaymentItem(sum ?? Remaining(o), null, type, o));
            var order = CurrentOrder;
            var item = order.Payments.First(p => p.Id == stub.Id);
            Print($"[host] оплата {type.Name}: {item.Sum:0.00}");
            try { processor?.OnPaymentAdded(order, item, CurrentUser, os, Printer, View, context); }
            catch (Exception e) { Error("OnPaymentAdded", e); }
            return item;
        }

        public void DeletePayment(int index)
        {
            var order = CurrentOrder ?? throw new InvalidOperationException("Нет открытого заказа");
            var item = order.Payments.ElementAtOrDefault(index - 1) ?? throw new InvalidOperationException($"Нет оплаты {index}");
            var (processor, os) = Processor(item.Type);
            processor?.OnPaymentDeleting(order, item, CurrentUser, os, Printer, View, new PaymentDataContext(item.CustomData));
            Cashier((s, o) => { if (item.IsExternal) s.DeleteExternalPaymentItem(item, o); else s.DeletePaymentItem(item, o); });
        }

        public void Bill(bool print = true)
        {
            Cashier((s, o) => s.Do(o, st => st.Status = print ? OrderStatus.Bill : OrderStatus.New));
            Print(print ? "[host] пречек напечатан\n" + Describe(CurrentOrderId.Value) : "[host] пречек отменён");
        }

        // Closes the current order: the rest is paid in cash, plug-in payment systems are paid (silently when they allow), then status Closed.
        public bool Close()
        {
            var order = CurrentOrder ?? throw new InvalidOperationException("Нет открытого заказа");
            if (Remaining(order) > 0)
            {
                PayWith(PaymentTypes.First(t => t.Kind == PaymentTypeKind.Cash).Name, Remaining(order));
                order = CurrentOrder;
            }
            var done = new List<(IPaymentProcessor processor, IPaymentItem item, Guid transaction)>();
            foreach (var item in order.Payments.Where(p => !p.IsProcessed))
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
                    Message("error", $"Оплата {item.Type.Name} не проведена: {e.Message}");
                    foreach (var d in done)
                    {
                        try { d.processor.EmergencyCancelPayment(d.item.Sum, order.Id, d.item.Type.Id, d.transaction, PointOfSale, CurrentUser, Printer, View, new PaymentDataContext(d.item.CustomData)); }
                        catch (Exception ce) { Error("EmergencyCancelPayment", ce); }
                    }
                    return false;
                }
            }
            var user = CurrentUser;
            var session = new EditSession(this, _cashier.ModuleId);
            session.Do(CurrentOrder, st =>
            {
                st.Payments.ForEach(p => p.IsProcessed = true);
                st.Status = OrderStatus.Closed;
                st.CloseTime = DateTime.Now;
                st.Cashier = user;
            });
            CurrentOrderId = null;
            try
            {
                _cashier.SubmitChanges(session, CashierCredentials);
            }
            catch
            {
                CurrentOrderId = order.Id;
                throw;
            }
            Print($"[host] заказ №{order.Number} закрыт");
            Back();
            return true;
        }

        public void PressButton(string caption)
        {
            (ButtonPlace place, string caption, Action<IOrder> action) button;
            lock (_buttons)
                button = _buttons.FirstOrDefault(b => string.Equals(b.caption, caption, StringComparison.OrdinalIgnoreCase))
                         is var b && b.caption != null ? b : _buttons.FirstOrDefault(x => x.caption.IndexOf(caption, StringComparison.OrdinalIgnoreCase) >= 0);
            if (button.caption == null)
                throw new InvalidOperationException($"Нет кнопки «{caption}»");
            if (button.place == ButtonPlace.OrderEditScreen) RequireScreen<IOrderEditScreen>("редактирования заказа");
            if (button.place == ButtonPlace.PaymentScreen) RequireScreen<IOrderPayScreen>("оплаты");
            try { button.action(button.place == ButtonPlace.PluginsMenu ? null : CurrentOrder); }
            catch (Exception e) { Error("кнопке " + button.caption, e); }
        }

        public string Describe(Guid orderId)
        {
            OrderState state;
            lock (Sync) state = Orders[orderId];
            var o = Snapshot(state);
            var sb = new StringBuilder($"Заказ №{o.Number} ({(o is IDeliveryOrder d ? "доставка " + d.OriginName : "зал")}) {o.Status}, сумма {o.FullSum:0.00}, к оплате {o.ResultSum:0.00}, ревизия {o.Revision}");
            var n = 0;
            foreach (var i in o.Items.Cast<IOrderProductItem>())
            {
                sb.Append($"\n  {++n}) [{i.Product.Number}] {i.Product.Name} x{i.Amount} = {i.Cost:0.00} -> {i.ResultSum:0.00}");
                foreach (var m in i.AssignedModifiers)
                    sb.Append($"\n     + {m.Product.Name} x{m.Amount} = {m.Cost:0.00} -> {m.ResultSum:0.00}");
            }
            foreach (var x in o.Discounts) sb.Append($"\n  скидка {x.DiscountType.Name}: {x.DiscountSum:0.00}");
            n = 0;
            foreach (var p in o.Payments) sb.Append($"\n  оплата {++n}) {p.Type.Name}: {p.Sum:0.00}{(p.IsExternal ? " внешняя" : "")}{(p.IsProcessed ? " проведена" : "")}");
            var clients = o is IDeliveryOrder dd ? new[] { dd.Client }.Where(c => c != null) : o.CustomerIds.Select(ClientView);
            foreach (var c in clients) sb.Append($"\n  гость: {c.Name} {c.Phones.FirstOrDefault(p => p.IsMain)?.Value} {c.CardNumber}");
            foreach (var kv in state.Data) sb.Append($"\n  данные {kv.Key} = {kv.Value.Value}{(kv.Value.IsPublic ? "" : " (private)")}");
            return sb.ToString();
        }

        private const string Help = "order | delivery [phone] [origin] | edit [number] | add <number> [amount] | mod <number> [amount] | del <index> | client <phone> [name] | scan <code> | pay | paywith <type> [sum] | unpay <index> | bill | unbill | close | back | button <caption> | buttons | show [number] | orders | menu | payments | discounts | clients | messages | answer <text> | login <pin> | extop <module> <service> <operation> [payload] | quit";

        // One typed cashier action; false on quit.
        public bool Execute(string line)
        {
            _commandThread = Thread.CurrentThread;
            var text = (line ?? "").Trim();
            var words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string Rest(int i) => string.Join(" ", words.Skip(i));
            decimal Num(int i, decimal fallback) => words.Length > i ? decimal.Parse(words[i].Replace(',', '.'), CultureInfo.InvariantCulture) : fallback;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit": case "exit": return false;
                    case "help": Print(Help); break;
                    case "order": CreateOrder(); break;
                    case "delivery": CreateDeliveryOrder(words.ElementAtOrDefault(1), words.Length > 2 ? Rest(2) : null); break;
                    case "edit": Edit(words.Length > 1 ? int.Parse(words[1]) : (int?)null); break;
                    case "add": AddProduct(words[1], Num(2, 1)); break;
                    case "mod": AddModifier(words[1], Num(2, 1)); break;
                    case "del": RemoveItem(int.Parse(words[1])); break;
                    case "client": SetClient(words[1], words.Length > 2 ? Rest(2) : null); break;
                    case "scan": Scan(text.Substring(4).Trim()); break;
                    case "pay": GoToPayment(); break;
                    case "paywith":
                        var last = words.Length > 2 && decimal.TryParse(words.Last().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var sum);
                        PayWith(string.Join(" ", words.Skip(1).Take(words.Length - (last ? 2 : 1))), last ? Num(words.Length - 1, 0) : (decimal?)null);
                        break;
                    case "unpay": DeletePayment(int.Parse(words[1])); break;
                    case "bill": Bill(); break;
                    case "unbill": Bill(false); break;
                    case "close": Close(); break;
                    case "back": Back(); break;
                    case "button": PressButton(Rest(1)); break;
                    case "buttons": lock (_buttons) _buttons.ForEach(b => Print($"{b.place}: {b.caption}")); break;
                    case "show": Print(Describe(words.Length > 1 ? Orders.Values.First(o => o.Number == int.Parse(words[1])).Id : Current().Id)); break;
                    case "orders": lock (Sync) Orders.Values.OrderBy(o => o.Number).ToList().ForEach(o => Print(Describe(o.Id))); break;
                    case "menu": Products.ForEach(p => Print($"[{p.Number}] {p.Name} {p.Price:0.00} ({p.Parent.Name}{(p.IsModifier ? ", модификатор" : "")})")); break;
                    case "payments":
                        PaymentTypes.ForEach(t => Print($"{t.Name} ({t.Kind}) ключ {t.SystemKey ?? "-"}{(Processor(t).processor != null ? ", обрабатывает плагин" : "")}"));
                        if (CurrentOrderId != null) CurrentOrder.Payments.ToList().ForEach(p => Print($"  в заказе: {p.Type.Name} {p.Sum:0.00}"));
                        break;
                    case "discounts": DiscountTypes.ForEach(t => Print($"{t.Name}{(t.Percent != null ? $" {t.Percent}%" : " (сумма)")}")); break;
                    case "clients": lock (Sync) Clients.Values.ToList().ForEach(c => Print($"{c.Name} {string.Join(",", c.PhoneList.Select(p => p.Value))} {c.CardNumber} {string.Join(",", c.EmailList.Select(p => p.Value))}")); break;
                    case "messages": lock (Messages) Messages.ForEach(Print); break;
                    case "answer": lock (Answers) Answers.Enqueue(Rest(1)); break;
                    case "login": CurrentUser = Users.FirstOrDefault(u => u.Pin == words[1]) ?? throw new AuthenticationException("Неверный пин-код"); Print($"[host] пользователь {CurrentUser.Name}"); break;
                    case "extop":
                        var result = CallExternalOperation(int.Parse(words[1]), words[2], words[3], Encoding.UTF8.GetBytes(Rest(4)));
                        Print("[host] ответ: " + (result == null ? "null" : Encoding.UTF8.GetString(result)));
                        break;
                    default: Print("Неизвестная команда. " + Help); break;
                }
            }
            catch (Exception e)
            {
                Error(words[0], e);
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
}
