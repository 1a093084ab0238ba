namespace Plugin.App.Models.SailPlay;

/// <summary>
/// Строка привилегий клиента.
/// </summary>
public class UserPrivilegeItem {
  /// <summary>
  /// Описание.
  /// </summary>
  public string Description { get; set; }

  /// <summary>
  /// Окончания единиц измерения.
  /// </summary>
  public string CountPostfix { get; set; }

  /// <summary>
  /// Количество.
  /// </summary>
  public int Count { get; set; }
}
