/*
 * Json.NET model of a tag or tag category. parent_id links it to another entry. The boolean flags
 * stay false when absent from the JSON, and has_children and is_deletable describe how it can be
 * managed.
 */
using Newtonsoft.Json;

namespace Clients.SailPlay.Models;

public class TagCategory
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("parent_id")]
    public string ParentId { get; set; }

    [JsonProperty("is_category")]
    public bool IsCategory { get; set; }

    [JsonProperty("kind")]
    public string Kind { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("is_deletable")]
    public bool IsDeletable { get; set; }

    [JsonProperty("has_children")]
    public bool HasChildren { get; set; }

    [JsonProperty("category_color")]
    public string CategoryColor { get; set; }

    [JsonProperty("is_system")]
    public bool IsSystem { get; set; }
}
