namespace Plugin.App.Models.SailPlay;

using System;

/// <summary>
/// Строка истории заказов SailPlay.
/// </summary>
public class OrderHistoryRow {
  /// <summary>
  /// Идентификатор.
  /// </summary>
  public int Id { get; set; }

  /// <summary>
  /// Дата и время.
  /// </summary>
  public DateTimeOffset DateTime { get; set; }

  /// <summary>
  /// Номер заказа.
  /// </summary>
  public string OrderNum { get; set; }

  /// <summary>
  /// Цена заказа.
  /// </summary>
  public string OrderPrice { get; set; }
}
