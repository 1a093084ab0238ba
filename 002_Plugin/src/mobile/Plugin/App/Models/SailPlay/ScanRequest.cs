namespace Plugin.App.Models.SailPlay;

using Newtonsoft.Json;

/// <summary>
/// Данные быстрого чекина.
/// </summary>
public class QuickCheckinData {
  /// <summary>
  /// Информация о госте.
  /// </summary>
  [JsonProperty("gst")]
  public GuestInfo GuestInfo { get; set; }

  /// <summary>
  /// Промокод.
  /// </summary>
  [JsonProperty("p_code")]
  public string Promocode { get; set; }

  /// <summary>
  /// Оригинальный код сканирования.
  /// </summary>
  [JsonIgnore]
  public string CpqrPayload { get; set; }
}
