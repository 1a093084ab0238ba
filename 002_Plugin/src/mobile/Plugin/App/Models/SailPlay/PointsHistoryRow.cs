namespace Plugin.App.Models.SailPlay;

using System;

/// <summary>
/// Строка истории баллов SailPlay.
/// </summary>
public class PointsHistoryRow {
  /// <summary>
  /// Идентификатор.
  /// </summary>
  public int Id { get; set; }

  /// <summary>
  /// Дата и время.
  /// </summary>
  public DateTime? DateTime { get; set; }

  /// <summary>
  /// Указать имя.
  /// </summary>
  public string Name { get; set; }

  /// <summary>
  /// Действие.
  /// </summary>
  public string Action { get; set; }

  /// <summary>
  /// Номера заказов.
  /// </summary>
  public string OrderNum { get; set; }

  /// <summary>
  /// Начисленные баллы.
  /// </summary>
  public int? DeltaPoints { get; set; }

  /// <summary>
  /// Заголовок.
  /// </summary>
  public string Title { get; set; }

  /// <summary>
  /// Описание.
  /// </summary>
  public string Description { get; set; }

  /// <summary>
  /// Баланс счёта клиента.
  /// </summary>
  public int? CurrentPointBalance { get; set; }
}
