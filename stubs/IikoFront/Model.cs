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

namespace IikoFront;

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
    public List<Contact> PhoneList { get; set; } = new();
    public List<Contact> EmailList { get; set; } = new();
    public IReadOnlyList<IPhone> Phones => PhoneList;
    public IReadOnlyList<IEmail> Emails => EmailList;

    public Client Copy() => new()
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

public class Stub : INewPaymentItemStub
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
    public string Comment;
    public List<ItemState> Modifiers = new();
    public ItemState Copy() => new() { Id = Id, Product = Product, Amount = Amount, Comment = Comment, Modifiers = Modifiers.Select(m => m.Copy()).ToList() };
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
    public List<ItemState> Items = new();
    public List<PaymentState> Payments = new();
    public List<DiscountState> Discounts = new();
    public List<Guid> CustomerIds = new();
    public Dictionary<string, ExternalData> Data = new();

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

public abstract class LineView
{
    public Guid Id { get; set; }
    public IProduct Product { get; set; }
    public decimal Amount { get; set; }
    public decimal Cost { get; set; }
    public decimal ResultSum { get; set; }
}

public class ModifierView : LineView, IOrderModifierItem { }

public class ItemView : LineView, IOrderProductItem
{
    public string Comment { get; set; }
    public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; }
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

    // Builds the snapshot: line costs, each discount's sums by line (capped by what is left of the line), totals.
    public static OrderView Of(OrderState s, Func<Guid, IClient> client)
    {
        var view = s.IsDelivery
            ? new DeliveryOrderView { OriginName = s.OriginName, Client = s.DeliveryClientId is Guid c ? client(c) : null }
            : new OrderView();
        var lines = s.Items.SelectMany(i => new[] { i }.Concat(i.Modifiers)).ToList();
        var cost = lines.ToDictionary(i => i.Id, i => i.Product.Price * i.Amount);
        var left = new Dictionary<Guid, decimal>(cost);
        view.Discounts = s.Discounts.Select(d =>
        {
            var map = d.ByItem.Where(kv => left.ContainsKey(kv.Key) && kv.Value > 0).ToDictionary(kv => kv.Key, kv => Math.Min(kv.Value, left[kv.Key]));
            foreach (var kv in map)
                left[kv.Key] -= kv.Value;
            return (IAppliedDiscountItem)new DiscountView { Id = d.Id, DiscountType = d.Type, DiscountSum = map.Values.Sum(), DiscountSumByOrderItemId = map };
        }).ToList();
        LineView Line(LineView v, ItemState i)
        {
            v.Id = i.Id; v.Product = i.Product; v.Amount = i.Amount; v.Cost = cost[i.Id]; v.ResultSum = left[i.Id];
            return v;
        }
        view.Id = s.Id; view.Number = s.Number; view.Revision = s.Revision; view.Status = s.Status;
        view.OpenTime = s.OpenTime; view.CloseTime = s.CloseTime; view.Waiter = s.Waiter; view.Cashier = s.Cashier;
        view.Items = s.Items.Select(i => (IOrderRootItem)Line(new ItemView { Comment = i.Comment, AssignedModifiers = i.Modifiers.Select(m => (IOrderModifierItem)Line(new ModifierView(), m)).ToList() }, i)).ToList();
        view.Payments = s.Payments.Select(p => new PaymentView { Id = p.Id, Type = p.Type, Sum = p.Sum, IsExternal = p.IsExternal, IsProcessed = p.IsProcessed, CustomData = p.CustomData }).ToList();
        view.CustomerIds = s.CustomerIds.ToList();
        view.FullSum = cost.Values.Sum();
        view.ResultSum = left.Values.Sum();
        return view;
    }
}

public class DeliveryOrderView : OrderView, IDeliveryOrder
{
    public IClient Client { get; set; }
    public string OriginName { get; set; }
}

// Screen classes are named as their interfaces without the leading "I": the plug-in keys screens by type name.
public class OrdersScreen : IScreen { }

public class OrderEditScreen : IOrderEditScreen { }

public class OrderPayScreen : IOrderPayScreen { }
