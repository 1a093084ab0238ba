/*
 * Json.NET model of one department in the department list, holding its id, key, name and attribute
 * list.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Clients.SailPlay.Models.Department;

public class Department
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("key")]
    public string Key { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("attributes")]
    public List<DepartmentAttribute> Attributes { get; set; }
}
