namespace Plugin.App.Models;

using System;
using System.Collections.Generic;
using Services.SailPlay;
using Clients.SailPlay.Models;

/// <summary>
/// Заказ для отправки в SailPlay.
/// </summary>
public class SailPlayOrder {
  /// <summary>
  /// Заказ из iiko.
  /// </summary>
  public Guid ParentOrderId { get; set; }

  /// <summary>
  /// Гость, который пришёл.
  /// </summary>
  public Guid CheckInGuest { get; set; }

  /// <summary>
  /// Номер заказа.
  /// </summary>
  public string Number { get; set; }

  /// <summary>
  /// Скидка баллами.
  /// </summary>
  public decimal DiscountPoints { get; set; }

  /// <summary>
  /// Список продуктов.
  /// </summary>
  public Dictionary<int, Product> Products { get; set; }

  /// <summary>
  /// Дочерние заказы
  /// </summary>
  public ICollection<Guid> ChildOrderIds { get; set; }

  /// <summary>
  /// Атрибуты заказа
  /// </summary>
  public OrderAttributes Attributes { get; set; }
}
