namespace Plugin.App.Models.Configs;

/// <summary>
/// Правила обработки скана.
/// </summary>
public class ScanRule {
  /// <summary>
  /// Правила обработки скана часть 1.
  /// </summary>
  public string TrimCharStart { get; set; }

  /// <summary>
  /// Правила обработки скана часть 2.
  /// </summary>
  public string TrimCharEnd { get; set; }
}
