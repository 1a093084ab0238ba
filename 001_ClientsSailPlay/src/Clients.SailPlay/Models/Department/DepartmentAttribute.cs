/*
 * A name-value attribute attached to a department, with both parts kept as strings.
 */
using Newtonsoft.Json;

namespace Clients.SailPlay.Models.Department;

public class DepartmentAttribute
{
    [JsonProperty("id")]
    public string Id { get; set; }
        
    [JsonProperty("attribute_name")]
    public string AttributeName { get; set; }
        
    [JsonProperty("attribute_value")]
    public string AttributeValue { get; set; }
}
