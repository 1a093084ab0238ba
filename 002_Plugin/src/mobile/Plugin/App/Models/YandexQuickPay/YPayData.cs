using System;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;

namespace Plugin.App.Models.YandexQuickPay;

/// <summary>
/// Informatiom about Sale token bank card.
/// </summary>
public class YPayData {
  /// <summary>
  /// Id Order.
  /// </summary>
  [JsonProperty("order_id")]
  public Guid OrderId { get; set; }

  /// <summary>
  /// Client id.
  /// </summary>
  [JsonProperty("client_id")]
  public Guid? ClientId { get; set; }

  /// <summary>
  /// Sale Token.
  /// </summary>
  [JsonProperty("sale_token")]
  public string CpqrPayload { get; set; }

  /// <summary>
  /// Show notificatio about added payment type.
  /// </summary>
  [JsonProperty("is_show_notification_before_add_payment")]
  public bool IsShowNotificationBeforeAddPayment { get; set; }

  /// <summary>
  /// Is add Payment type without dialog message.
  /// </summary>
  [JsonProperty("is_add_payment_automatically")]
  public bool IsAddPaymentAutomatically { get; set; }

  /// <inheritdoc/>
  public override string ToString() => this.ToJson();
}

/// <summary>
/// Результат операции.
/// </summary>
public class ResultExternalCommand {
  /// <summary>
  /// Выполнено с ошибкой.
  /// </summary>
  public bool IsSuccess { get; set; }

  /// <summary>
  /// Текст ошибки.
  /// </summary>
  public string ErrorMessage { get; set; }
}
