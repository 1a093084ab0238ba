/*
 * Body of the department list reply, which BasketClient.GetDepartments requests.
 */
using System.Collections.Generic;
using Clients.SailPlay.Base;

using Newtonsoft.Json;

namespace Clients.SailPlay.Models.Department;

public class DepartmentResponse : BaseSailPlayResponceContent
{
    [JsonProperty("departments")]
    public List<Department> Departments { get; set; }
}
