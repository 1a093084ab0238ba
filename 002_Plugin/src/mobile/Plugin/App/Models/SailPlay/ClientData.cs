namespace Plugin.App.Models.SailPlay;

/// <summary>
/// Данные о клиенте.
/// </summary>
public class ClientData {
  /// <summary>
  /// Кэш ключ.
  /// </summary>
  public string CacheKey { get; set; }

  /// <summary>
  /// Телефон.
  /// </summary>
  public string Phone { get; set; }

  /// <summary>
  /// Карта.
  /// </summary>
  public string Card { get; set; }

  /// <summary>
  /// Флаг использовать карту.
  /// </summary>
  public bool IsUseCard { get; set; }
}
