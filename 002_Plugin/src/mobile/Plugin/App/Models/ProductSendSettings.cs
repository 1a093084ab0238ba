namespace Plugin.App.Models;

/// <summary>
/// Настройки отправки товара.
/// </summary>
public class ProductSendSettings {
  /// <summary>
  /// Флаг вкл./выкл. отправки за Id.
  /// </summary>
  public bool SendingById { get; set; }

  /// <summary>
  /// Бренд отправки.
  /// </summary>
  public string Brand { get; set; }
}
