/*
 * Lets the points payment type take part in order payment through the loyalty service. CollectData
 * refuses the payment when the context carries no custom data. Pay sends the order once, for a
 * parent order that the configuration allows, marks it as sent on success and otherwise throws so
 * the payment is cancelled. The other callbacks return without doing anything, and silent payment
 * is refused while the order pay screen is current.
 */
namespace Plugin.App.Processors;

using System;
using System.Collections.Generic;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Helpers;
using Helpers;
using Plugin.Sdk.Services;
using Services.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using LazyCache;
using Serilog;

[Precreation]
public sealed class PointProcessor : MarshalByRefObject, IPaymentProcessor {
  /// <summary>
  /// All dependencies come from the constructor; the configuration is read again through Get() on
  /// each Pay call.
  /// </summary>
  private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
  private readonly ILoyaltySailPlayService _loyaltySailPlayService;
  private readonly Sdk.Interfaces.IExternalDataService _externalDataService;
  private readonly IAppCache _appCache;
  private readonly ILogger _logger;

  public const string PointSystemKey = "sp_points";
  public const string PointSystemName = "Points (SailPlay)";

  public string PaymentSystemKey => PointSystemKey;
  public string PaymentSystemName => PointSystemName;

  public PointProcessor(
      RemoteConfigurationService<SailPlayPluginConfig> configurationService,
      ILoyaltySailPlayService loyaltySailPlayService,
      Sdk.Interfaces.IExternalDataService externalDataService,
      IAppCache appCache,
      ILogger logger) {
    _configurationService = configurationService;
    _loyaltySailPlayService = loyaltySailPlayService;
    _externalDataService = externalDataService;
    _appCache = appCache;
    _logger = logger;
  }

  /// <summary>
  /// A null lease gives the remoting object an unlimited lifetime, so its proxy stays valid for as
  /// long as the host keeps it.
  /// </summary>
  public override object InitializeLifetimeService() => null;

  public void CollectData(
    Guid orderId,
    Guid paymentTypeId,
    IUser cashier,
    IReceiptPrinter printer,
    IViewManager viewManager,
    IPaymentDataContext context) {
    try {
      // Blank or whitespace custom data means the payment arrived without data from code, so it is
      // rejected with a message to the cashier.
      var customData = context.GetCustomData();
      if (string.IsNullOrWhiteSpace(customData))
        throw new PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.");
    } catch (PaymentActionFailedException) {
      // The rejection is rethrown so that the front shows it. Any other exception is only logged,
      // CollectData then returns normally, and the payment is not blocked.
      throw;
    } catch (Exception ex) {
      Log.Error(ex, ex.Message);
      return;
    }
  }

  public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
    return;
  }

  public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
    return false;
  }

  /// <summary>
  /// The cancellation and return handlers do nothing, so this processor never returns points to the
  /// loyalty service.
  /// </summary>
  public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
    return;
  }

  public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
    return;
  }

  public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
    return;
  }

  public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) {
    // The screen check reads cached state. While the order pay screen is current, silent payment
    // is refused; PaySilently is a no-op in any case.
    if (IikoScreenHelper.IsCurrent<IOrderPayScreen>(_appCache))
      return false;

    return true;
  }

  public void Pay(
      decimal sum,
      IOrder order,
      IPaymentItem paymentItem,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IOperationService operationService,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context) {
    // A child order returns without sending, so its payment succeeds and only the parent order
    // reaches the loyalty service.
    if (order.GetParentId(_externalDataService) != null)
      return;

    // If the configured order rules exclude the order, it is accepted silently without being sent.
    if (!order.IsUseOrder(_configurationService.Get()))
      return;

    // The result may be null, and each branch below checks for that.
    var result = _loyaltySailPlayService.SendOrder(order);

    if (result != null &&
        result.Status == Clients.SailPlay.Enums.ResponceStatus.Ok) {
      order.AsSent(_externalDataService, _logger);
      return;
    }

    // GetValueOrDefault turns a missing status code into 0, so only an explicit -3006 deletes the
    // order from the loyalty service before the failure below.
    if (result != null &&
        (int)result.StatusCode.GetValueOrDefault() == -3006) {
      _loyaltySailPlayService.DeleteOrder(order);
    }

    // Any result other than Ok, including null, cancels the payment.
    throw new PaymentActionCancelledException("Не удалось списать бонусы в SailPlay.");
  }

  public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) {
    return;
  }

  public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
    return;
  }

  public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
    return;
  }

  public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
    return;
  }
}
