namespace Plugin.App.Models.Configs;

using System.Collections.Generic;
using Clients.SailPlay.Models;
using Sdk.Attributes;
using Sdk.Interfaces;
using Sdk.Validators;
using FluentValidation;

/// <summary>
/// Конфигурация плагина SailPlaySettings.
/// </summary>
public class SailPlayPluginConfig {
  /// <summary>
  /// Режим отображения экранов.
  /// </summary>
  public bool DarkMode { get; set; } = false;

  /// <summary>
  /// Логировать.
  /// </summary>
  public bool PrintAdditionalInformation { get; set; } = false;

  /// <summary>
  /// Не показывать опцию лояльности кнопки "Оплата".
  /// </summary>
  public bool HideLoyaltyButton { get; set; } = false;

  /// <summary>
  /// Испольовать не SailPlay.
  /// </summary>
  public bool PluginDisabled { get; set; }

  /// <summary>
  /// Конфигурация аккаунта.
  /// </summary>
  public SailPlayConfig FirstSailPlayAccount { get; set; } = new SailPlayConfig();

  /// <summary>
  /// Использовать списание баллов.
  /// </summary>
  public bool IsBonusesUse { get; set; } = true;

  /// <summary>
  /// Список тегов гостя.
  /// </summary>
  public List<string> TagList { get; set; } = new();

  /// <summary>
  /// Показывать окно авторизации без сканирования.
  /// </summary>
  public bool IsAcceptManualCheckIn { get; set; } = true;

  /// <summary>
  /// Автоматическая регистрация нового гостя.
  /// </summary>
  public bool AutoRegistrationEnabled { get; set; } = true;

  /// <summary>
  /// Правило отправки.
  /// </summary>
  public OrderHandlingRule OrderHandlingRule { get; set; } = new();

  /// <summary>
  /// Правила обработки скана.
  /// </summary>
  public ScanRule ScanRule { get; set; } = new();

  /// <summary>
  /// Конфигурация сервера приложения IikoWaiter.
  /// </summary>
  public IikoWaiterServerConfig IikoWaiterServerConfig { get; set; } = new();

  /// <summary>
  /// Отправлять категорию не через строку.
  /// </summary>
  public bool SendNomenclatureById { get; set; } = false;

  /// <summary>
  /// Параллельность отправки категорий.
  /// </summary>
  public int NomenclatureSyncMaxParallelism { get; set; } = 0;

  /// <summary>
  /// Количество символов в номере карты.
  /// </summary>
  public string RangeCountCharCardNumber { get; set; } = "10";

  /// <summary>
  /// Использовать окно сразу без чекина.
  /// </summary>
  public bool SkipCheckinWindow { get; set; } = true;

  /// <summary>
  /// Включить поддержку автономного QR-чекина.
  /// </summary>
  public bool SelfCheckInEnabled { get; set; } = false;

  /// <summary>
  /// JSON-шаблон для QR-кода самостоятельного чекина.
  /// </summary>
  public string SelfCheckinQrTemplate { get; set; }
}
