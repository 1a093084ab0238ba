/*
 * Sends purchase-related calls to the API: creating and deleting a purchase, listing and adding
 * purchase attributes, and a light marketing-actions calculation. Each method builds a RestRequest
 * with its own resource path, HTTP method and timeout in milliseconds, adds parameters through
 * AddParameterIfNotNull, and passes it to the inherited Execute or SafeExecute helper. Failures
 * inside the try are logged and returned as a RestResponse carrying the exception. Calc is the one
 * method that throws to its caller, for a null parameter dictionary, before its try. The two
 * attribute methods read StoreDepartmentId from the inherited Config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.General.Enums;
using Clients.SailPlay.Base;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.SailPlay.Clients
{
    public class PurchaseClient : BaseClient, IPurchaseClient
    {
        /// <summary>
        /// Most endpoints are v2 paths; only the delete path below uses v1.
        /// </summary>
        private const string UriPathForCreatePurchase = "api/v2/purchases/new/";
        private const string UriPathForDeletePurchase = "api/v1/purchases/delete/";
        private const string UriPathForCalc = "api/v2/marketing-actions/calc/light/";
        private const string UriPathGetPurchaseAttributeList = "api/v2/purchases/purchase-attributes/list/";
        private const string UriPathAddPurchaseAttribute = "api/v2/purchases/purchase-attributes/add/";
        private const string StoreDepartmentIdKey = "store_department_id";
        private const string NameParamOrderNum = "order_num";
        
        public PurchaseClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache) 
            : base(loginClient, configFactory, logger, appCache)
        {
        }
        
        /// <summary>
        /// userIdParam defaults to a pair with the default enum key and a null value, and it is
        /// still handed to AddParameterIfNotNull. A null requestParams makes Where throw
        /// ArgumentNullException inside the try, so it comes back as an error response rather than
        /// propagating.
        /// </summary>
        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object?> requestParams,
            KeyValuePair<UserIdParam, object?> userIdParam = default)
        {
            try
            {
                // The Timeout is given in milliseconds: TimeSpan.FromSeconds(10).TotalMilliseconds
                // is 10000.0, which is cast to 10000.
                var request = new RestRequest
                {
                    Resource = UriPathForCreatePurchase,
                    Method = Method.Get,
                    Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                }.AddParameterIfNotNull(userIdParam);
                
                // Pairs with a null value are dropped before adding. For example, {A: 5, B: null}
                // sends only A. ToList is needed because ForEach is defined on List<T>, not on
                // IEnumerable<T>.
                requestParams.Where(param => param.Value != null).ToList().ForEach(param => request.AddParameterIfNotNull(param));

                return Execute<PurchaseResponceContent>(request, null, false);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "An error occurred while creating the order: " + exception.Message);

                return new RestResponse<PurchaseResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
        
        /// <summary>
        /// The order number is sent under the order_num key.
        /// </summary>
        public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForDeletePurchase,
                    Method = Method.Post,
                    Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                }.AddParameterIfNotNull(NameParamOrderNum, orderNum);
            
                // Deletion goes through SafeExecute rather than Execute. The request's own
                // 20-second Timeout (20000 ms) is set separately from the one-minute argument
                // passed here.
                return SafeExecute<DeletedPurchaseResponceContent>(request, 25, TimeSpan.FromMinutes(1));
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "An error occurred while deleting the order: " + exception.Message);

                return new RestResponse<DeletedPurchaseResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
        
        /// <summary>
        /// Takes no arguments; the only parameter sent is the store department id from the
        /// inherited Config.
        /// </summary>
        public RestResponse<PurchaseAttributeResponseContent> GetPurchaseAttribute()
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathGetPurchaseAttributeList,
                    Method = Method.Get,
                    Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds
                }.AddParameterIfNotNull(StoreDepartmentIdKey, Config.StoreDepartmentId);
            
                return SafeExecute<PurchaseAttributeResponseContent>(request, 10, TimeSpan.FromMinutes(1));
            }
            catch (Exception exception)
            {
                // Logger is accessed null-conditionally, so with no logger the failure is returned
                // without being logged. Serilog fills {ErrorMessage} in the template from
                // exception.Message at Information level.
                Logger?.Information(exception, "[Error] getting purchase attribute are failed: {ErrorMessage}", exception.Message);

                return new RestResponse<PurchaseAttributeResponseContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
        
        /// <summary>
        /// Registers a new attribute: the given name goes out as alias, value_type is fixed to
        /// "str", and the department id again comes from Config.
        /// </summary>
        public RestResponse<CreatePurchaseAttributeResponseContent> CreatePurchaseAttribute(string attributeName)
        {
            try
            { 
                var request = new RestRequest 
                { 
                    Resource = UriPathAddPurchaseAttribute,
                    Method = Method.Post, 
                    Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds 
                }
                .AddParameterIfNotNull(StoreDepartmentIdKey, Config.StoreDepartmentId)
                .AddParameterIfNotNull("alias", attributeName)
                .AddParameterIfNotNull("value_type", "str");
                
                return SafeExecute<CreatePurchaseAttributeResponseContent>(request, 10, TimeSpan.FromMinutes(1));
            }
            catch (Exception exception)
            {
                Logger?.Information(exception, "[Error] getting purchase attribute are failed: {ErrorMessage}", exception.Message);
            
                return new RestResponse<CreatePurchaseAttributeResponseContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }

        /// <summary>
        /// A supplied timeout replaces the default and is read as milliseconds because it is
        /// assigned straight to the int Timeout. For example, 3000 gives three seconds, while null
        /// falls back to 10000.
        /// </summary>
        public RestResponse<CalcData> Calc(Dictionary<CalcParam, object?> requestParams,
            KeyValuePair<UserIdParam, object?> userIdParam = default, int? timeout = null)
        {
            // This check runs before the try, so a null dictionary reaches the caller as
            // ArgumentNullException instead of becoming an error response as it does in
            // CreatePurchase.
            if (requestParams == null)
                throw new ArgumentNullException(nameof(requestParams));
            
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForCalc,
                    Method = Method.Post,
                    Timeout = timeout ?? (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                }.AddParameterIfNotNull(userIdParam);
                
                // The body of this POST is declared as URL-encoded form data before the parameters
                // are added.
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                
                // The same null-value filter as in CreatePurchase applies: only pairs with a value
                // are sent.
                requestParams.Where(param => param.Value != null).ToList().ForEach(param => request.AddParameterIfNotNull(param));

                // This is the only call in the class that passes a LoggingType argument, here
                // None.
                return Execute<CalcData>(request, TimeSpan.FromSeconds(10), true, LoggingType.None);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "An error occurred while calculating preferences: " + exception.Message);
                
                return new RestResponse<CalcData>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
    }
}
