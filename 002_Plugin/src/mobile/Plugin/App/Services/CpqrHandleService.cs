/*
 * Handles scanned codes that start with "YAQR" for an order. When the scan holds no "oneprice:"
 * marker, OnScan hands the whole scan to the external operation AddTokenToOrder with no client.
 * Otherwise it parses the JSON after the marker into QuickCheckinData and returns it, and the
 * caller can later pass the scan to InvokeCpqr with a client id. Errors never leave these methods:
 * ReportError logs them with the current stage and shows a message. Both external calls use the
 * same fixed number and ServiceName.
 */
namespace Plugin.App.Services;

using System;
using System.IO;
using Extensions;
using Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using Models.SailPlay;
using Models.YandexQuickPay;

/// <summary>
/// Операция зарегистрированная Яндексом.
/// </summary>
public sealed class CpqrHandleService : ICpqrHandleService {
  /// <summary>
  /// Операция получения типа оплаты.
  /// </summary>
  public const string GetPyamentTypeIdOperationName = "GetPaymentTypeId";

  /// <summary>
  /// Операция прокинуть токен в Яндекс.
  /// </summary>
  public const string AddTokenOperationName = "AddTokenToOrder";

  /// <summary>
  /// Название сервиса.
  /// </summary>
  public const string ServiceName = "YandexQuickPay";

  private readonly IOperationService _operationService;
  private readonly ILogger _logger;

  /// <summary>
  /// Конструктор по умолчанию.
  /// </summary>
  public CpqrHandleService(
      IOperationService operationService,
      ILogger logger) {
    _operationService = operationService;
    _logger = logger;
  }

  /// <inheritdoc cref="ICpqrHandleService.GetYandexPaymentTypeId"/>
  public Guid? GetYandexPaymentTypeId() {
    // Any exception from the call becomes null, so callers cannot tell a failure apart from a
    // missing id.
    try {
      var id = _operationService.CallExternalOperation<string, Guid?>(
        21016318,
        ServiceName,
        GetPyamentTypeIdOperationName,
        string.Empty,
        _logger);
      return id;

    } catch (Exception) {
      return null;
    }
  }

  /// <summary>
  /// Обработчик кода.
  /// </summary>
  public QuickCheckinData OnScan(string scanValue, IOrder order) {
    // The id is taken before validation so that error reports carry it; it is null when order is
    // null.
    var orderId = order?.Id;
    // The stage is reassigned as parsing moves forward, so the log names the step that failed.
    var stage = "Проверка входных данных";

    try {
      if (order is null)
        throw new ArgumentException("Заказ не передан.", nameof(order));

      if (string.IsNullOrWhiteSpace(scanValue) || !scanValue.StartsWith("YAQR", StringComparison.Ordinal))
        throw new ArgumentException("Ожидался код YAQR.", nameof(scanValue));

      // For "YAQRabconeprice:{...}", keyIndex is 7 and the JSON is read from index 16, just after
      // the 9-character marker.
      var keyIndex = scanValue.IndexOf("oneprice:", StringComparison.Ordinal);

      if (keyIndex < 0) {
        stage = "Передача токена без быстрого чекина";
        _logger.Information("[CPQR] Быстрый чекин отсутствует. Передача токена заказа {OrderId} без клиента", orderId);
        // With no check-in data, the token goes out without a client, and OnScan returns null
        // exactly as it does on error.
        InvokeCpqr(scanValue, order, null);
        return null;
      }

      stage = "Разбор быстрого чекина";
      using var reader = new StringReader(scanValue.Substring(keyIndex + "oneprice:".Length));
      // Date-like strings stay plain strings instead of being turned into DateTime values.
      using var jsonReader = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None };
      // JObject.Load reads only the first JSON object, so text after its closing brace is never
      // read.
      var quickCheckinData = JObject.Load(jsonReader).ToObject<QuickCheckinData>();

      stage = "Проверка гостя";
      if (!quickCheckinData.HasGuest())
        throw new JsonException("В быстром чекине отсутствует гость.");

      // The full scan, not just the JSON part, is stored for later token passing; JsonIgnore keeps
      // this property out of parsing.
      quickCheckinData.CpqrPayload = scanValue;
      _logger.Information("[CPQR] Быстрый чекин извлечён для заказа {OrderId}", orderId);
      return quickCheckinData;
    }
    catch (Exception exception) {
      // JsonReaderException derives from JsonException, so malformed JSON also gets the bad-data
      // message.
      ReportError(exception is JsonException ? "YAQR содержит некорректные данные быстрого чекина." : "Не удалось обработать YAQR.", orderId, stage, exception);
      return null;
    }
  }

  /// <summary>
  /// Обработчик кода с обнаруженным клиентом SailPlay.
  /// </summary>
  public void InvokeCpqr(string scanValue, IOrder order, Guid? clientId) {
    // Declared before the try so that if order is null, the resulting exception is reported with a
    // null id.
    Guid? orderId = null;
    try {
      orderId = order.Id;
      var sr = new YPayData() {
        CpqrPayload = scanValue,
        OrderId = order.Id,
        ClientId = clientId,
        IsAddPaymentAutomatically = true,
        IsShowNotificationBeforeAddPayment = true,
      };

      var response = _operationService.CallExternalOperation<YPayData, ResultExternalCommand>(
        21016318,
        ServiceName,
        AddTokenOperationName,
        sr,
        _logger);

      // The comparison "!= true" sends both a null response and IsSuccess false into the rejection
      // path, and the stage text tells the two apart.
      if (response?.IsSuccess != true) {
        ReportError("YandexQuickPay не подтвердил приём токена оплаты.", orderId, response == null ? "Ответ отсутствует" : "Операция отклонена");
        return;
      }

      _logger.Information("[CPQR] YandexQuickPay подтвердил приём токена заказа {OrderId}", orderId);
      _operationService.AddNotificationMessage("Токен оплаты успешно сохранён");
    }
    catch (Exception exception) {
      ReportError("Не удалось передать токен в YandexQuickPay.", orderId, "Вызов AddTokenToOrder", exception);
    }
  }

  /// <summary>
  /// Logging happens first so the error is recorded even if showing the message throws; a display
  /// failure is only logged, under a prefixed stage.
  /// </summary>
  private void ReportError(string message, Guid? orderId, string stage, Exception exception = null) {
    LogError(orderId, stage, exception);

    try {
      _operationService.AddErrorMessage(message);
    }
    catch (Exception displayException) {
      LogError(orderId, "Показ сообщения об ошибке: " + stage, displayException);
    }
  }

  private void LogError(Guid? orderId, string stage, Exception exception) {
    try {
      // Line and position are logged only for JSON reader errors. The exception itself can be
      // null, as in the rejection path, so every field is read null-safely.
      var jsonException = exception as JsonReaderException;
      _logger.Error(
        "[CPQR] Ошибка обработки заказа {OrderId}. Этап: {Stage}. Тип: {ExceptionType}. Внутренняя ошибка: {InnerExceptionType}. JSON: строка {Line}, позиция {Position}. Стек: {StackTrace}",
        orderId,
        stage,
        exception?.GetType().FullName,
        exception?.InnerException?.GetType().FullName,
        jsonException?.LineNumber,
        jsonException?.LinePosition,
        exception?.StackTrace);
    }
    catch (Exception) {
      // Исходная ошибка уже обработана; проблема логирования не должна скрывать её.
    }
  }
}
