// Stand-in for iikoFront's plug-in API (Resto.Front.Api.Data.*): the data interfaces, DTOs and enums the plug-in reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders.Interface;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders.Interface
{
    public interface IOrderItem : IOrderItemStub
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New = 0, Bill = 1, Closed = 2, Deleted = 3 }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IAppliedDiscountItem> Discounts { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IClient Client { get; }
        string OriginName { get; }
    }

    public interface IOrderRootItem : IOrderItem { }

    public interface IOrderModifierItem : IOrderItem { }

    public interface IOrderProductItem : IOrderRootItem
    {
        string Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
    }

    public interface IAppliedDiscountItem
    {
        Guid Id { get; }
        IDiscountType DiscountType { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public enum CheckSplitRequiredResult { NotRequired = 0, Required = 1 }

    public sealed class NeedToSplitOrderResult
    {
        public NeedToSplitOrderResult(CheckSplitRequiredResult result) => CheckSplitRequiredResult = result;

        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
    }
}

namespace Resto.Front.Api.Data.Menu
{
    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IProductGroup Parent { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        IProductGroup Parent { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External, Discount }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsExternal { get; }
    }

    public interface IPaymentItemAdditionalData { }

    public class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IEmail
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
        DateTime? BirthDate { get; }
        IReadOnlyList<IPhone> Phones { get; }
        IReadOnlyList<IEmail> Emails { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public class EmailDto
    {
        public string EmailValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { Exact }

    [Flags]
    public enum ClientFields { Phone = 2, CardNumber = 4 }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsAdmin { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }

    public interface IReceiptPrinter { }

    public interface IRestaurant
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
        string GroupName { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IScreenWithOrder : IScreen { }

    public interface IOrderEditScreen : IScreenWithOrder { }

    public interface IOrderPayScreen : IScreenWithOrder { }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum ButtonPlace { PluginsMenu, OrderEditScreen }
}
