namespace Plugin.App.Models.Configs;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Правило отправки.
/// </summary>
public class OrderHandlingRule {
  /// <summary>
  /// Отправлять зала.
  /// </summary>
  public bool SendingHallOrders { get; set; } = true;

  /// <summary>
  /// Отправлять доставку.
  /// </summary>
  public bool SendingDeliveryOrders { get; set; } = false;

  /// <summary>
  /// Отправлять без источника.
  /// </summary>
  public bool SendingDeliveryWithoutSource { get; set; } = false;

  /// <summary>
  /// Источники для отправки.
  /// </summary>
  public List<string> SourcesForSendig { get; set; } = Enumerable.Empty<string>().ToList();

  /// <summary>
  /// Теги опоздания.
  /// </summary>
  public List<string> DeliveryLateTags { get; set; } = new() { "Опоздание заказа" };

  /// <summary>
  /// Минут от заказа.
  /// </summary>
  public int DeltaDeliveryLate { get; set; } = 0;
}
