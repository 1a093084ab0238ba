// Stand-in for iikoFront's plug-in API (Resto.Front.Api): services the host hands to the plug-in, edit sessions, stubs, exceptions, UI.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    // The plug-in's start class; the host constructs it with IOperationService, INotificationService, IPluginIntegrationService.
    public interface IFrontPlugin : IDisposable { }

    public interface IHandlersCollection<T>
    {
        IDisposable Subscribe(Func<T, bool> handler);
    }

    public interface INotificationService
    {
        IHandlersCollection<(string ScanValue, IOrder Order, IOperationService OperationService, IViewManager ViewManager)> OrderEditBarcodeScanned { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable AddButtonOnOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> editAction);
        NeedToSplitOrderResult NeedToSplitOrderBeforePayment(IOrderStub order);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);

        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IProductGroup> GetActiveProductGroups();

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order, ICredentials credentials);

        IReadOnlyList<IDiscountType> GetDiscountTypes();

        IClient CreateClient(Guid id, string name, IReadOnlyList<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        IClient GetClientById(Guid clientId);
        IClient TryGetClientById(Guid clientId);
        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields);
        void ChangeClientName(string name, IClient client, ICredentials credentials);
        void ChangeClientEmails(IReadOnlyList<EmailDto> emails, IClient client, ICredentials credentials);
        bool AddClientToOrder(IOrderStub order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrderStub order, IClient client, ICredentials credentials);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrderStub order, string key);
        void DeleteOrderExternalData(string key, IOrderStub order, ICredentials credentials);

        ICredentials AuthenticateByPin(string pin);
        IUser GetUser(ICredentials credentials);
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();

        void AddNotificationMessage(string message, TimeSpan? timeout = null);
        void AddWarningMessage(string message, TimeSpan? timeout = null);
        void AddErrorMessage(string message, TimeSpan? timeout = null);

        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(byte[] data, string login, int restaurantId, Guid sessionId), byte[]> handler);
        byte[] CallExternalOperation(int moduleId, string serviceName, string operationName, byte[] data);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { Guid Id { get; } }
    public interface IOrderItemStub { Guid Id { get; } }
    public interface IPaymentItemStub { Guid Id { get; } }
    public interface INewPaymentItemStub : IPaymentItemStub { }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        INewPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? sumFromCard, IPaymentItemStub paymentItem, IOrderStub order);
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        void AddFlexibleSumDiscount(IReadOnlyDictionary<Guid, decimal> discountSumByOrderItemId, IDiscountType discountType, IOrderStub order);
        void DeleteDiscount(IAppliedDiscountItem discountItem, IOrderStub order);
        void DeleteOrderItem(IOrderItemStub item, IOrderStub order);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        bool ShowYesNoPopup(string title, string message);
        void ShowOkPopup(string title, string message);
        string ShowKeyboard(string title, string initialText = null, bool isMultiline = false, int maxTextLength = 1000, bool capitalize = false);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class FrontApiException : Exception { public FrontApiException(string message) : base(message) { } }
    public class EntityNotFoundException : FrontApiException { public EntityNotFoundException(string message) : base(message) { } }
    public class EntityModifiedException : FrontApiException { public EntityModifiedException(string message) : base(message) { } }
    public class EntityAlreadyInUseException : FrontApiException { public EntityAlreadyInUseException(string message) : base(message) { } }
    public class ConstraintViolationException : FrontApiException { public ConstraintViolationException(string message) : base(message) { } }
    public class AuthenticationException : FrontApiException { public AuthenticationException(string message) : base(message) { } }
    public class PaymentActionFailedException : FrontApiException { public PaymentActionFailedException(string message) : base(message) { } }
    public class PaymentActionCancelledException : FrontApiException { public PaymentActionCancelledException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IClient TryGetClientByPhone(this IOperationService operationService, string phone, ICredentials credentials)
        {
            return string.IsNullOrWhiteSpace(phone)
                ? null
                : operationService.SearchClients(phone, credentials, SearchType.Exact, ClientFields.Phone).FirstOrDefault();
        }
    }
}
