namespace Plugin.App.Models.Configs;

using System;

/// <summary>
/// Конфигурация сервера приложения IikoWaiter.
/// </summary>
public class IikoWaiterServerConfig {
  /// <summary>
  /// Признак включения работы сервера.
  /// </summary>
  public bool Enabled { get; set; }

  /// <summary>
  /// Хост сервера.
  /// </summary>
  public string Host { get; set; } = "127.0.0.1";

  /// <summary>
  /// Порт сервера.
  /// </summary>
  public int Port { get; set; } = 8888;

  /// <summary>
  /// Формирование URL-подтверждения бронирования автоматически.
  /// </summary>
  public bool CreateUrlReservationsAutomatically { get; set; } = true;

  /// <summary>
  /// Id типа оплаты с типом "Фиксированный депозит".
  /// </summary>
  public Guid DepositPaymentTypeId { get; set; } = Guid.Empty;
}
