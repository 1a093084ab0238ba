// Stand-in for iikoFront's in-memory data: menu, payment and discount types, users, clients, orders and their snapshots.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace IikoFront
{
    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public IProductGroup Parent { get; set; }
        public string LegalEntity { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        public bool IsModifier { get; set; }
        public IProductGroup Parent { get; set; }
        public string LegalEntity => (Parent as ProductGroup)?.LegalEntity;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool IsActive { get; set; } = true;
        public string SystemKey { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public bool CanApplySelectively { get; set; } = true;
        public decimal? Percent { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsAdmin { get; set; }
        public string Pin { get; set; }
    }

    public class Credentials : ICredentials
    {
        public Credentials(User user) => User = user;
        public User User { get; }
    }

    public class Contact : IPhone, IEmail
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public DateTime? BirthDate { get; set; }
        public List<Contact> PhoneList { get; set; } = new List<Contact>();
        public List<Contact> EmailList { get; set; } = new List<Contact>();
        public IReadOnlyList<IPhone> Phones => PhoneList;
        public IReadOnlyList<IEmail> Emails => EmailList;

        public Client Copy() => new Client
        {
            Id = Id, Name = Name, CardNumber = CardNumber, BirthDate = BirthDate,
            PhoneList = PhoneList.Select(p => new Contact { Value = p.Value, IsMain = p.IsMain }).ToList(),
            EmailList = EmailList.Select(p => new Contact { Value = p.Value, IsMain = p.IsMain }).ToList()
        };
    }

    public class Named : IPointOfSale, IRestaurant, ITerminal, IReceiptPrinter
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string GroupName { get; set; }
    }

    public class Stub : INewPaymentItemStub, INewOrderItemStub
    {
        public Stub(Guid id) => Id = id;
        public Guid Id { get; }
    }

    // Mutable order state kept by the host; the plug-in only ever sees OrderView snapshots.
    public class ItemState
    {
        public Guid Id = Guid.NewGuid();
        public Product Product;
        public decimal Amount;
        public List<ItemState> Modifiers = new List<ItemState>();
        public ItemState Copy() => new ItemState { Id = Id, Product = Product, Amount = Amount, Modifiers = Modifiers.Select(m => m.Copy()).ToList() };
    }

    public class PaymentState
    {
        public Guid Id = Guid.NewGuid();
        public PaymentType Type;
        public decimal Sum;
        public bool IsExternal, IsProcessed;
        public string CustomData;
        public PaymentState Copy() => (PaymentState)MemberwiseClone();
    }

    public class DiscountState
    {
        public Guid Id = Guid.NewGuid();
        public DiscountType Type;
        public decimal? Sum;
        public Dictionary<Guid, decimal> ByItem;
    }

    public class ExternalData
    {
        public string Value;
        public bool IsPublic;
        public int ModuleId;
    }

    public class OrderState
    {
        public Guid Id = Guid.NewGuid();
        public int Number, Revision;
        public OrderStatus Status;
        public DateTime OpenTime = DateTime.Now;
        public DateTime? CloseTime;
        public User Waiter, Cashier;
        public bool IsDelivery;
        public string OriginName;
        public Guid? DeliveryClientId;
        public List<ItemState> Items = new List<ItemState>();
        public List<PaymentState> Payments = new List<PaymentState>();
        public List<DiscountState> Discounts = new List<DiscountState>();
        public List<Guid> CustomerIds = new List<Guid>();
        public Dictionary<string, ExternalData> Data = new Dictionary<string, ExternalData>();

        public OrderState Copy()
        {
            var c = (OrderState)MemberwiseClone();
            c.Items = Items.Select(i => i.Copy()).ToList();
            c.Payments = Payments.Select(p => p.Copy()).ToList();
            c.Discounts = Discounts.ToList();
            c.CustomerIds = CustomerIds.ToList();
            c.Data = new Dictionary<string, ExternalData>(Data);
            return c;
        }
    }

    public class ItemView : IOrderProductItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; }
    }

    public class ModifierView : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class PaymentView : IPaymentItem
    {
        public Guid Id { get; set; }
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsExternal { get; set; }
        public bool IsProcessed { get; set; }
        public string CustomData { get; set; }
    }

    public class DiscountView : IAppliedDiscountItem
    {
        public Guid Id { get; set; }
        public IDiscountType DiscountType { get; set; }
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    public class OrderView : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; }
        public IReadOnlyList<IAppliedDiscountItem> Discounts { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; }

        // Builds the snapshot: item costs, discounts spread over items (by item, by sum or by percent), sums.
        public static OrderView Of(OrderState s, Func<Guid, IClient> client)
        {
            var view = s.IsDelivery
                ? new DeliveryOrderView { OriginName = s.OriginName, IsCourierDelivery = true, Client = s.DeliveryClientId is Guid c ? client(c) : null }
                : new OrderView();
            var lines = s.Items.SelectMany(i => new[] { i }.Concat(i.Modifiers)).ToList();
            var cost = lines.ToDictionary(i => i.Id, i => i.Product.Price * i.Amount);
            var given = lines.ToDictionary(i => i.Id, i => 0m);
            var discounts = new List<IAppliedDiscountItem>();
            foreach (var d in s.Discounts)
            {
                var map = new Dictionary<Guid, decimal>();
                if (d.ByItem != null)
                {
                    foreach (var kv in d.ByItem.Where(kv => cost.ContainsKey(kv.Key)))
                        map[kv.Key] = Math.Min(kv.Value, cost[kv.Key] - given[kv.Key]);
                }
                else if (d.Sum != null)
                {
                    var left = lines.ToDictionary(i => i.Id, i => cost[i.Id] - given[i.Id]);
                    var total = left.Values.Sum();
                    var want = Math.Min(d.Sum.Value, total);
                    var rest = want;
                    foreach (var id in left.Keys.Where(k => left[k] > 0).ToList())
                    {
                        map[id] = Math.Min(rest, Math.Min(left[id], Math.Round(want * left[id] / total, 2)));
                        rest -= map[id];
                    }
                    foreach (var id in map.Keys.ToList())
                    {
                        var more = Math.Min(rest, left[id] - map[id]);
                        map[id] += more;
                        rest -= more;
                    }
                }
                else
                {
                    foreach (var i in lines)
                        map[i.Id] = Math.Min(Math.Round(cost[i.Id] * d.Type.Percent.GetValueOrDefault() / 100m, 2), cost[i.Id] - given[i.Id]);
                }
                foreach (var kv in map)
                    given[kv.Key] += kv.Value;
                discounts.Add(new DiscountView { Id = d.Id, DiscountType = d.Type, DiscountSum = map.Values.Sum(), DiscountSumByOrderItemId = map.Where(kv => kv.Value != 0).ToDictionary(kv => kv.Key, kv => kv.Value) });
            }
            view.Id = s.Id; view.Number = s.Number; view.Revision = s.Revision; view.Status = s.Status;
            view.OpenTime = s.OpenTime; view.CloseTime = s.CloseTime; view.Waiter = s.Waiter; view.Cashier = s.Cashier;
            view.Items = s.Items.Select(i => new ItemView
            {
                Id = i.Id, Product = i.Product, Amount = i.Amount, Price = i.Product.Price, Cost = cost[i.Id], ResultSum = cost[i.Id] - given[i.Id],
                AssignedModifiers = i.Modifiers.Select(m => new ModifierView { Id = m.Id, Product = m.Product, Amount = m.Amount, Price = m.Product.Price, Cost = cost[m.Id], ResultSum = cost[m.Id] - given[m.Id] }).ToList()
            }).ToList();
            view.Payments = s.Payments.Select(p => new PaymentView { Id = p.Id, Type = p.Type, Sum = p.Sum, IsExternal = p.IsExternal, IsProcessed = p.IsProcessed, CustomData = p.CustomData }).ToList();
            view.Discounts = discounts;
            view.CustomerIds = s.CustomerIds.ToList();
            view.FullSum = cost.Values.Sum();
            view.ResultSum = view.FullSum - given.Values.Sum();
            return view;
        }
    }

    public class DeliveryOrderView : OrderView, IDeliveryOrder
    {
        public IClient Client { get; set; }
        public string OriginName { get; set; }
        public bool IsCourierDelivery { get; set; }
    }

    // Screen classes are named as their interfaces without the leading "I": the plug-in keys screens by type name.
    public class OrdersScreen : IScreen { }

    public class OrderEditScreen : IOrderEditScreen
    {
        public IOrder Order { get; set; }
    }

    public class OrderPayScreen : IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }
}
