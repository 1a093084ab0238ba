/*
 * Catalog operations where categories and products are identified by sku, with an optional parent
 * or category sku for nesting, plus a typed department list.
 */
using Clients.SailPlay.Models.Department;
using RestSharp;

namespace Clients.SailPlay.Interfaces
{
    public interface IBasketClient
    {
        RestResponse AddCategory(string name, string sku, string parentSku = null);
        RestResponse EditCategory(string name, string sku, string parentSku = null);
        RestResponse AddProduct(string name, string sku, string categorySku = null);
        RestResponse EditProduct(string name, string sku, string categorySku = null);

        // departments
        RestResponse<DepartmentResponse> GetDepartments();
    }
}
