namespace Plugin.App.Models.SailPlay;

/// <summary>
/// Электронный магазин prefereces SailPlay.
/// </summary>
public class PreferenceItem {
  /// <summary>
  /// Идентификатор.
  /// </summary>
  public string Id { get; set; }

  /// <summary>
  /// Промокод.
  /// </summary>
  public string PromoCode { get; set; }

  /// <summary>
  /// Название.
  /// </summary>
  public string Name { get; set; }

  /// <summary>
  /// Псевдоним.
  /// </summary>
  public string Alias { get; set; }

  /// <summary>
  /// Описание.
  /// </summary>
  public string Description { get; set; }
}
