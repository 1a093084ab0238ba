/*
 * Wraps the partner department list and the basket catalog calls (add and edit, for categories and
 * for products) as REST requests on top of BaseClient. Each method builds a RestRequest with a
 * fixed relative path and a 20-second timeout. It attaches only the non-null arguments as
 * parameters and passes the request to a base-class execute helper. The login client, config
 * factory, logger and cache go straight to BaseClient through the constructor. An exception thrown
 * inside a method is logged and returned as a response object that holds the exception and its
 * message, so failures reach the caller as a response and not as a throw.
 */
using System;

using Clients.SailPlay.Base;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Models.Department;

using LazyCache;
using RestSharp;

using Serilog;

namespace Clients.SailPlay.Clients;

public class BasketClient : BaseClient, IBasketClient
{
    /// <summary>
    /// Путь для получения списка подразделений
    /// </summary>
    private const string UriPathForGetDepartments = "api/v2/partners/departments/list/";
        
    /// <summary>
    /// Путь для добавления категорий в БК 
    /// </summary>
    private const string UriPathForAddCategories = "api/v2/basket/categories/add/";
        
    /// <summary>
    /// Путь для редактирования категорий в БК 
    /// </summary>
    private const string UriPathForEditCategories = "api/v2/basket/categories/edit/";
        
    /// <summary>
    /// Путь для добавления товаров в БК 
    /// </summary>
    private const string UriPathForAddProducts = "api/v2/basket/products/add/";
        
    /// <summary>
    /// Путь для редактирования товаров в БК 
    /// </summary>
    private const string UriPathForEditProducts = "api/v2/basket/products/edit/";
    /// <summary>
    /// All four dependencies are handed to BaseClient; this class keeps no state of its own apart
    /// from the path constants.
    /// </summary>
    public BasketClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache)
        : base(loginClient, configFactory, logger, appCache) { }

    /// <inheritdoc />
    public RestResponse<DepartmentResponse> GetDepartments()
    {
        try
        {
            // (int)TimeSpan.FromSeconds(20).TotalMilliseconds evaluates to 20000 ms. This is a GET
            // with no parameters, so the path alone defines the request.
            var request =  new RestRequest
            {
                Resource = UriPathForGetDepartments,
                Method = Method.Get,
                Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
            };
                
            // Only this method goes through SafeExecute, with the extra arguments 20 and a
            // 5-second span, and it asks for the body as DepartmentResponse; the basket methods
            // use Execute instead.
            return SafeExecute<DepartmentResponse>(request, 20, TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            // WriteExceptionToLog logs an AuthenticationException at Information level and
            // anything else at Error.
            Logger.WriteExceptionToLog(exception, exception.Message);
            // No status code or data is set on this fallback, so ErrorException and ErrorMessage
            // are the only signs of what failed.
            return new RestResponse<DepartmentResponse>()
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
        }
    }
        
    /// <inheritdoc />
    public RestResponse AddCategory(string name, string sku, string parentSku = null)
    {
        try
        {
            // AddParameterIfNotNull skips only null. A null parentSku sends just name and sku,
            // while an empty string is still sent.
            var request =  new RestRequest
                    {
                        Resource = UriPathForAddCategories,
                        Method = Method.Post,
                        Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                    }
                .AddParameterIfNotNull("name", name)
                .AddParameterIfNotNull("sku", sku)
                .AddParameterIfNotNull("parent_sku", parentSku);

            // Returns the untyped response; the category reply body is not deserialized here.
            return Execute(request);
        }
        catch (Exception exception)
        {
            Logger.WriteExceptionToLog(exception, exception.Message);
            return new RestResponse()
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
        }
    }

    /// <inheritdoc />
    public RestResponse EditCategory(string name, string sku, string parentSku = null)
    {
        try
        {
            // Uses the same parameter set as AddCategory; only the path differs, so add and edit
            // are told apart by endpoint alone.
            var request =  new RestRequest
                    {
                        Resource = UriPathForEditCategories,
                        Method = Method.Post,
                        Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                    }
                .AddParameterIfNotNull("name", name)
                .AddParameterIfNotNull("sku", sku)
                .AddParameterIfNotNull("parent_sku", parentSku);

            return Execute(request);
        }
        catch (Exception exception)
        {
            Logger.WriteExceptionToLog(exception, exception.Message);
            return new RestResponse()
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
        }
    }

    /// <inheritdoc />
    public RestResponse AddProduct(string name, string sku, string categorySku = null)
    {
        try
        {
            // A product links to its category through category_sku rather than parent_sku, and a
            // null categorySku leaves that parameter out.
            var request =  new RestRequest
                    {
                        Resource = UriPathForAddProducts,
                        Method = Method.Post,
                        Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                    }
                .AddParameterIfNotNull("name", name)
                .AddParameterIfNotNull("sku", sku)
                .AddParameterIfNotNull("category_sku", categorySku);

            // Unlike the category methods, this calls the typed Execute with object as the target
            // and returns the result as a plain RestResponse.
            return Execute<object>(request);
        }
        catch (Exception exception)
        {
            Logger.WriteExceptionToLog(exception, exception.Message);
            return new RestResponse()
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
        }
    }

    /// <inheritdoc />
    public RestResponse EditProduct(string name, string sku, string categorySku = null)
    {
        try
        {
            // Mirrors AddProduct but uses the edit path; name, sku and category_sku follow the
            // same null-skipping rule.
            var request =  new RestRequest
                    {
                        Resource = UriPathForEditProducts,
                        Method = Method.Post,
                        Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                    }
                .AddParameterIfNotNull("name", name)
                .AddParameterIfNotNull("sku", sku)
                .AddParameterIfNotNull("category_sku", categorySku);

            return Execute<object>(request);
        }
        catch (Exception exception)
        {
            Logger.WriteExceptionToLog(exception, exception.Message);
            return new RestResponse()
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
        }
    }
}
