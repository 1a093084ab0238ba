namespace Plugin.App.Models.SailPlay;

using Extensions;
using Newtonsoft.Json;

/// <summary>
/// Информация о госте.
/// </summary>
public class GuestInfo {
  /// <summary>
  /// Номер телефона.
  /// </summary>
  [JsonProperty("p_n")]
  public string PhoneNumber { get; set; }

  /// <summary>
  /// Номер телефона нормализованный.
  /// </summary>
  public string PhoneNumberNormalize => PhoneNumber.NormalizePhoneNumber();

  /// <summary>
  /// Бонусная карта.
  /// </summary>
  [JsonProperty("c_n")]
  public string CodeNumber { get; set; }
}
