using Plugin.App.Enums;

namespace Plugin.App.Models;

public struct WindowOptions {
  /// <summary>
  /// Вид открытия окна.
  /// </summary>
  public OpenKind OpenKind { get; set; }

  /// <summary>
  /// Флаг определяющий оффлайн или нет.
  /// </summary>
  public bool IsOffline { get; set; }
}
