namespace Plugin.App.Models.SailPlay;

using System;
using ReactiveUI.Fody.Helpers;

/// <summary>
/// Модификатор отправки.
/// </summary>
public class ModifyItem {
  /// <summary>
  /// Id.
  /// </summary>
  [Reactive]
  public Guid Id { get; set; }

  /// <summary>
  /// Название.
  /// </summary>
  [Reactive]
  public string Name { get; set; }

  /// <summary>
  /// Количество заказанных.
  /// </summary>
  [Reactive]
  public int Amount { get; set; }

  /// <summary>
  /// Максимальное количество.
  /// </summary>
  [Reactive]
  public int MaxAmount { get; set; }

  /// <summary>
  /// Флаг выбрать всё.
  /// </summary>
  [Reactive]
  public bool IsFullAmount { get; set; }
}
