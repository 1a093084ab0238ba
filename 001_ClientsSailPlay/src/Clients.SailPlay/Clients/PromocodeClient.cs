/*
 * Wraps three promo code lookups against the remote API as GET requests. Each is built from a
 * relative resource path and handed to the inherited Execute helper with its own arguments. Every
 * method catches any exception raised while building or executing the request, logs it, and
 * returns it inside a new RestResponse with ErrorException and ErrorMessage set, so callers
 * inspect the response rather than catch. The constructor only forwards its dependencies to
 * BaseClient, and the class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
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
    public class PromocodeClient : BaseClient, IPromocodeClient
    {
        /// <summary>
        /// Relative paths, each used as the Resource of exactly one request below.
        /// </summary>
        private const string UriPathForGetPromocodeInfo = "api/v2/promocodes/info/";
        private const string UriPathForSearchPromocode = "api/v2/promocodes/search/";
        private const string UriPathForGetPromocodesForUser = "api/v2/promocodes/list-for-user/";
        
        public PromocodeClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache) 
            : base(loginClient, configFactory, logger, appCache)
        {
        }

        public RestResponse<PromocodesResponceContent> GetPromocodeInfo(string number)
        {
            try
            {
                // Unlike the other two methods, the number is attached with RestSharp's own
                // AddParameter rather than the AddParameterIfNotNull extension.
                var request = new RestRequest
                {
                    Resource = UriPathForGetPromocodeInfo,
                    Method = Method.Get
                }.AddParameter(nameof(number), number);

                return Execute<PromocodesResponceContent>(request, TimeSpan.FromSeconds(10), true);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "The request for information on the promo code ended with an error: " + exception.Message);

                // The response built here carries only the exception and its message; Data is left
                // unset, so callers must check ErrorException before reading content.
                return new RestResponse<PromocodesResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message,
                };
            }
        } 
        
        /// <summary>
        /// userIdParam is optional; when it is left as null, the request carries only the number
        /// parameter.
        /// </summary>
        public RestResponse<PromocodesResponceContent> SearchPromocode(string number, KeyValuePair<UserIdParam, object>? userIdParam = null)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForSearchPromocode,
                    Method = Method.Get
                }.AddParameterIfNotNull(nameof(number), number);
                
                // The null check is required because reading Value on an empty Nullable throws
                // InvalidOperationException, which the catch below would turn into an error
                // response.
                if (userIdParam != null) 
                    request.AddParameterIfNotNull(userIdParam.Value);

                // The call shape matches GetPromocodeInfo, but the TimeSpan argument is one minute
                // instead of ten seconds.
                return Execute<PromocodesResponceContent>(request, TimeSpan.FromMinutes(1), true);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "Promo code search failed: " + exception.Message);

                return new RestResponse<PromocodesResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
        
        /// <summary>
        /// Unlike SearchPromocode, the user pair is required here and comes first, and the number
        /// follows it.
        /// </summary>
        public RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userIdParam, string number)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForGetPromocodesForUser,
                    Method = Method.Get
                }.AddParameterIfNotNull(nameof(number), number).AddParameterIfNotNull(userIdParam);

                // Passes null and false where the other two methods pass a TimeSpan and true.
                return Execute<PromocodesResponceContent>(request, null, false);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "Request for guest promo code information: " + exception.Message);

                return new RestResponse<PromocodesResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
    }
}
