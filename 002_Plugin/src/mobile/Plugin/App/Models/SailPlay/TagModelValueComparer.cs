/*
 * Treats two tags as equal when their TagValue strings match, ignoring TagCategory, and hashes by
 * TagValue to match.
 */
namespace Plugin.App.Models.SailPlay;

using System.Collections.Generic;

/// <summary>
/// Компаратор тегов.
/// </summary>
public class TagModelValueComparer : IEqualityComparer<TagModel> {
  /// <inheritdoc />
  public bool Equals(TagModel x, TagModel y) {
    return x.TagValue == y.TagValue;
  }

  /// <inheritdoc />
  public int GetHashCode(TagModel obj) {
    return obj.TagValue.GetHashCode();
  }
}
