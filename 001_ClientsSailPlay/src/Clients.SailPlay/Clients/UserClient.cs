/*
 * Builds RestSharp requests for a remote user API and hands each one to the base class's Execute
 * or SafeExecute. The API covers creating, reading, updating and merging users, adding, removing
 * and listing tags, reading categories, balances, attributes and marketing actions, and setting or
 * deleting custom variables. Apart from the phone-number overload of GetUserTags, each public
 * method builds a RestRequest from one of the path constants and an HTTP method, adds the user
 * identifier and any optional parameters, and executes it. On an exception it logs the error and
 * returns a RestResponse carrying that exception and its message, so callers check ErrorException
 * or ErrorMessage instead of catching. Only the category, category-tag, actions-balance,
 * attribute, custom-var and marketing-action reads pass withCache: true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.Interfaces;
using Clients.SailPlay.Base;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.SailPlay.Clients
{
    public class UserClient : BaseClient, IUserClient
	{
        /// <summary>
        /// Relative resource paths, each ending in a slash; they are set as the request Resource,
        /// so the host comes from wherever the base client is configured.
        /// </summary>
        const string UriPathForAdd = "api/v2/users/add/";
        const string UriPathForGetInfo = "api/v2/users/info/";
		const string UriPathForUpdate = "api/v2/users/update/";
		const string UriPathForMerge = "api/v2/users/merge/";
        const string UriPathForGetCategoriesList = "api/v2/tags/tree/flat-categories-list/";
		const string UriPathForGetCategoryTagList = "api/v2/tags/tree/flat-list/";
		const string UriPathForGetTagList = "api/v2/users/tags/list/";
        const string UriPathForAddTagList = "api/v2/users/tags/add/";
        const string UriPathForRemoveTagList = "api/v2/users/tags/delete/";
		const string UriPathForGetActionsBalance = "api/v2/marketing-actions/balance/";
        const string UriPathForGetUserAttributes = "api/v2/users/attributes/get-values-by-user/";
		const string UriPathForGetCustomVars = "api/v2/users/custom-vars/get/batch/";
		const string UriPathForAddCustomVars = "api/v2/users/custom-vars/add/";
		const string UriPathForDeleteCustomVars = "api/v2/users/custom-vars/delete/";
        const string UriPathForMarketingActions = "api/v2/marketing-actions/list/";

		/// <summary>
		/// Nothing in this class reads this constant; GetUserInfo's history parameter carries its
		/// own default of 0.
		/// </summary>
		const int HistoryDefaultValue = 0;

		/// <summary>
		/// All collaborators, including the shared IAppCache used by cached calls, are passed
		/// straight to the base class; the constructor adds no state of its own.
		/// </summary>
		public UserClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache) : 
			base(loginClient, configFactory, logger, appCache)
		{
		}

		/// <summary>
		/// The timeout is fixed at 10 seconds, stored as 10000 milliseconds because
		/// RestRequest.Timeout is an int here.
		/// </summary>
		public RestResponse<UserData> CreateUser(Dictionary<UserIdParam, object> userIdParams, Dictionary<CreateUserParam, object> requestParams = null)
		{
			try
            {
				var request = new RestRequest
				{
					Resource = UriPathForAdd,
					Method = Method.Post,
					Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
				};

                // Entries with null values are dropped before AddParameterIfNotNull is called. A
                // null userIdParams dictionary makes Where throw ArgumentNullException, which the
                // catch below turns into an error response.
                userIdParams
					.Where(param => param.Value != null)
					.ToList()
					.ForEach(param => request.AddParameterIfNotNull(param));

				// requestParams is optional, so it is only enumerated when supplied, unlike
				// userIdParams.
				if (requestParams != null)
                {
					requestParams
						.Where(param => param.Value != null)
						.ToList()
						.ForEach(param => request.AddParameterIfNotNull(param));
				}

				return Execute<UserData>(request);
			}
            catch (Exception e)
            {
				Logger.WriteExceptionToLog(e, $"An error occurred while creating the user: {e.Message}");

				return new RestResponse<UserData>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		/// <summary>
		/// The caller picks the timeout in seconds, for example timeout 3 becomes 3000
		/// milliseconds. history is always sent, as 0 when omitted.
		/// </summary>
		public RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userIdParam, int timeout = 10,
			int history = 0)
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetInfo,
					Method = Method.Get,
					Timeout = (int) TimeSpan.FromSeconds(timeout).TotalMilliseconds
				};

				request.AddParameterIfNotNull(userIdParam);
				request.AddParameterIfNotNull("history", history);

                return Execute<UserData>(request);
			}
			catch (TaskCanceledException e)
			{
				Logger.Information(e, "Sending request was aborted: {ErrorMessage}", e.Message);

				return new RestResponse<UserData>
				{
					ErrorException = e,
					ErrorMessage = e.Message
                };
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while requesting user information: {e.Message}");

				return new RestResponse<UserData>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}

		/// <summary>
		/// No explicit timeout is set here, unlike CreateUser and GetUserInfo. requestParams is not
		/// null-checked, so passing null ends in the catch block as an error response.
		/// </summary>
		public RestResponse<UserData> UpdateUser(KeyValuePair<UserIdParam, object> userIdParam, Dictionary<UpdateUserParam, object> requestParams)
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForUpdate,
					Method = Method.Post
				};

				request.AddParameterIfNotNull(userIdParam);
				requestParams
					.Where(param => param.Value != null)
					.ToList()
					.ForEach(param => request.AddParameterIfNotNull(param));

				return Execute<UserData>(request);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while updating user data: {e.Message}");

				return new RestResponse<UserData>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		  
		/// <summary>
		/// Both ids are passed as typed key-value pairs, so the FromUserParam and ToUserParam keys
		/// decide which parameter names identify the source and target users.
		/// </summary>
		public RestResponse<UserData> MergeUsers(KeyValuePair<FromUserParam, object> fromUserIdParam, KeyValuePair<ToUserParam, object> toUserIdParam)
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForMerge,
					Method = Method.Post
				};

				request.AddParameterIfNotNull(fromUserIdParam);
				request.AddParameterIfNotNull(toUserIdParam);
				
				return Execute<UserData>(request);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while merging users: {e.Message}");

				return new RestResponse<UserData>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}

        public RestResponse<UserTags> AddUserTags(KeyValuePair<UserIdParam, object> userId, AddTagsParams requestParams, List<string> tags)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForAddTagList,
                    Method = Method.Post
                };

                // When requestParams is supplied, the caller's object is modified: its
                // StoreDepartmentId is overwritten from Config before the whole object is
                // serialized as JSON into the single "params" parameter.
                if (requestParams != null)
                {
					requestParams.StoreDepartmentId = Config.StoreDepartmentId;
					request.AddParameterIfNotNull("params", JsonConvert.SerializeObject(requestParams));
				}

                request.AddParameterIfNotNull(userId);
                // Tags are sent as one comma-joined string, for example ["a","b"] becomes "a,b". A
                // tag containing a comma would therefore be split by the receiver. A null list
                // makes string.Join throw ArgumentNullException, which is caught below.
                request.AddParameterIfNotNull("tags", string.Join(",", tags));

				return Execute<UserTags>(request);
			}
            catch (Exception ex)
            {
				Logger.WriteExceptionToLog(ex, $"An error occurred while adding user tags: {ex.Message}");

				return new RestResponse<UserTags>
				{
					ErrorException = ex,
					ErrorMessage = ex.Message
				};
			}
        }
        /// <summary>
        /// The return type is the non-generic RestResponse, while Execute&lt;UserTags&gt; produces
        /// the typed response. Callers see only the untyped view.
        /// </summary>
        public RestResponse RemoveUserTags(KeyValuePair<UserIdParam, object> userId, List<string> tags)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = UriPathForRemoveTagList,
                    Method = Method.Post
                };

                request.AddParameterIfNotNull(userId);
                request.AddParameterIfNotNull("tags", string.Join(",", tags));

				return Execute<UserTags>(request);
			}
            catch (Exception ex)
            {
                Logger.WriteExceptionToLog(ex, $"An error occurred while removing user tags: {ex.Message}");

				return new RestResponse<UserTags>
				{
					ErrorException = ex,
					ErrorMessage = ex.Message
				};
			}
        }

		public RestResponse<CategoriesResponceContent> GetCategoriesList()
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetCategoriesList,
					Method = Method.Get
				};

				// This is the only call here with a 15-minute cache duration, longer than the 20
				// seconds used for attributes and custom vars.
				return Execute<CategoriesResponceContent>(request, cacheDurationTime: TimeSpan.FromMinutes(15), withCache: true);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while getting categories list: {e.Message}");

				return new RestResponse<CategoriesResponceContent>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		public RestResponse<CategoryTagsResponceContent> GetCategoryTags(string parent_id)
		{
			try
			{
				// Paging is fixed at page 1 with up to 1000 items, so only the first 1000 tags
				// under parent_id are ever returned.
				const string per_page = "1000";
				const string page = "1";

				var request = new RestRequest
				{
					Resource = UriPathForGetCategoryTagList,
					Method = Method.Get
				};

				// These parameters go through RestRequest.AddParameter directly rather than the
				// null-skipping extension, so parent_id is added even when null.
				request.AddParameter("per_page", per_page, true);
				request.AddParameter("page", page, true);
				request.AddParameter("parent_id", parent_id, true);
				
				return Execute<CategoryTagsResponceContent>(request, withCache: true);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while getting category tags: {e.Message}");

				return new RestResponse<CategoryTagsResponceContent>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}

		/// <summary>
		/// This is a convenience overload that wraps the phone number as a UserIdParam.UserPhone
		/// identifier. It has no try/catch of its own and relies on the overload below.
		/// </summary>
		public RestResponse<UserTags> GetUserTags(string userPhone, List<string> tags = null)
		{
			return GetUserTags(new KeyValuePair<UserIdParam, object>(UserIdParam.UserPhone, userPhone), tags);
		}

		public RestResponse<UserTags> GetUserTags(KeyValuePair<UserIdParam, object> userIdParam, List<string> tags = null)
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetTagList,
					Method = Method.Post
				};

				request.AddParameterIfNotNull(userIdParam);
				// The list is passed as an object, not comma-joined as in AddUserTags and
				// RemoveUserTags, so any formatting of multiple tags depends on
				// AddParameterIfNotNull.
				request.AddParameterIfNotNull("tags", tags);

				return Execute<UserTags>(request);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while getting user tags: {e.Message}");

				return new RestResponse<UserTags>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
        public RestResponse<ActionsBalance> GetUserActionsBalance(KeyValuePair<UserIdParam, object> userIdParam)
        {
            try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetActionsBalance,
					Method = Method.Get
				};

				request.AddParameterIfNotNull(userIdParam);
				
				// No cache duration is passed here, so the lifetime is whatever Execute uses when
				// cacheDurationTime is omitted.
				return Execute<ActionsBalance>(request, withCache: true);
			}
            catch (Exception e)
            {
				Logger.WriteExceptionToLog(e, $"An error occurred while getting the user's share balance: {e.Message}");

				return new RestResponse<ActionsBalance>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		public RestResponse<UserAttributes> GetUserAttributes(KeyValuePair<UserIdParam, object> userIdParam)
        {
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetUserAttributes,
					Method = Method.Get
				};

				request.AddParameterIfNotNull(userIdParam);
				
				// The short 20-second cache means an attribute change made elsewhere can take up
				// to that long to show up through this method.
				return Execute<UserAttributes>(request, cacheDurationTime: TimeSpan.FromSeconds(20), withCache: true);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while getting user attributes: {e.Message}");

				return new RestResponse<UserAttributes>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		public RestResponse<CustomVarsResponse> GetCustomVars(KeyValuePair<UserIdParam, object> userIdParam, List<string> names = null)
		{
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForGetCustomVars,
					Method = Method.Get
				};

				request.AddParameterIfNotNull(userIdParam);
				request.AddParameterIfNotNull("names", names);

				// Results are cached for 20 seconds, so a value written by AddCustomVar or removed
				// by DeleteCustomVar may still read as the old value within that window.
				return Execute<CustomVarsResponse>(request, cacheDurationTime: TimeSpan.FromSeconds(20), withCache: true);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while getting user attributes: {e.Message}");

				return new RestResponse<CustomVarsResponse>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		public RestResponse AddCustomVar(KeyValuePair<UserIdParam, object> userIdParam, string key, string value)
        {
			try
			{
				// The single key and value are wrapped as a one-entry JSON object, for example key
				// "size" and value "L" give {"size":"L"}. This is sent as the "vars" parameter.
				var vars = JsonConvert.SerializeObject(new Dictionary<string, string>() {{key, value}});

				var request = new RestRequest
				{
					Resource = UriPathForAddCustomVars,
					Method = Method.Post
				};

				request.AddParameterIfNotNull(userIdParam);
				request.AddParameter("vars", vars, true);

				// Writes go through SafeExecute instead of Execute, with 5 passed as maxTryCount
				// and TimeSpan.Zero as HisTimeout.
				return SafeExecute(request, maxTryCount: 5, HisTimeout: TimeSpan.Zero);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while set user's custom var: {e.Message}");

				return new RestResponse()
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
		
		public RestResponse DeleteCustomVar(KeyValuePair<UserIdParam, object> userIdParam, string name)
        {
			try
			{
				var request = new RestRequest
				{
					Resource = UriPathForDeleteCustomVars,
					Method = Method.Post
				};

				request.AddParameterIfNotNull(userIdParam);
				// The variable name is added unconditionally, even when null, because AddParameter
				// is used rather than AddParameterIfNotNull.
				request.AddParameter("name", name, true);

				return SafeExecute(request, maxTryCount: 5, HisTimeout: TimeSpan.Zero);
			}
			catch (Exception e)
			{
				Logger.WriteExceptionToLog(e, $"An error occurred while delete user's custom var: {e.Message}");

				return new RestResponse()
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}

		/// <summary>
		/// The user id is nullable. When it has no value, the request is sent with no user
		/// identifier at all.
		/// </summary>
		public RestResponse<MarketingActions> GetMarketingActions(KeyValuePair<UserIdParam, object>? userIdParam)
        {
            try
            {
				var request = new RestRequest
				{
					Resource = UriPathForMarketingActions,
					Method = Method.Post
				};

				if(userIdParam.HasValue)
                {
					request.AddParameterIfNotNull(userIdParam.Value);
				}

				// The cached result depends on what the base Execute uses as its key, which
				// matters because calls with and without a user id hit the same path.
				return Execute<MarketingActions>(request, withCache: true);
			}
            catch (Exception e)
            {
				Logger.WriteExceptionToLog(e, $"An error occurred while getting user shares: {e.Message}");

				return new RestResponse<MarketingActions>
				{
					ErrorException = e,
					ErrorMessage = e.Message
				};
			}
		}
	}
}
