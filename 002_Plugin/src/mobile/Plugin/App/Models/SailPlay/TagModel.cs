namespace Plugin.App.Models.SailPlay;

using Plugin.App.Enums;

/// <summary>
/// Тег клиента.
/// </summary>
public class TagModel {
  /// <summary>
  /// Тег.
  /// </summary>
  public string TagValue { get; set; }

  /// <summary>
  /// Имя категории.
  /// </summary>
  public TagCategoryName TagCategory { get; set; }
}
