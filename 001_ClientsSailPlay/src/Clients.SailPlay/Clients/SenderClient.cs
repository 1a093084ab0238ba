/*
 * Asks the API to send an SMS code to a phone number. SendSmsCode first checks the inherited
 * Config. It then builds a POST with a 10-second timeout (10000 ms) carrying a fixed text value
 * and the phone, and runs it through the inherited Execute. Any exception is logged and returned
 * inside the response instead of being thrown.
 */
using System;
using Clients.SailPlay.Base;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using RestSharp;
using Serilog;
using Clients.SailPlay.Extensions;

namespace Clients.SailPlay.Clients
{
    /// <summary>
    /// Sms mailings
    /// </summary>
    public class SenderClient : BaseClient, ISenderClient
    {
        private const string UriPathForSendSmsCode = "api/v2/sender/messages/send/sms-code/";
        private const string NameParamText = "text";
        private const string NameParamPhone = "phone";
        /// <summary>
        /// This literal is sent unchanged as the text parameter on every request; nothing in this
        /// class substitutes into it.
        /// </summary>
        private const string SmsText = "$[sms_code]";
        
        public SenderClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache) 
            : base(loginClient, configFactory, logger, appCache)
        {
        }

        public RestResponse<SmsCodeResponceContent> SendSmsCode(string phone)
        {
            try
            {
                // With an invalid configuration no request is sent and an empty response is
                // returned, with neither ErrorException nor ErrorMessage set. Callers that check
                // only those fields see no error in this case.
                if (!Config.IsValid()) return new RestResponse<SmsCodeResponceContent>();

                var request = new RestRequest
                {
                    Resource = UriPathForSendSmsCode,
                    Method = Method.Post,
                    Timeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                }.AddParameterIfNotNull(NameParamText, SmsText).AddParameterIfNotNull(NameParamPhone, phone);
            
                // Passes null and false for the TimeSpan and flag arguments, as CreatePurchase
                // does.
                return Execute<SmsCodeResponceContent>(request, null, false);
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, "An error occurred while sending SMS: " + exception.Message);
            
                return new RestResponse<SmsCodeResponceContent>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
            }
        }
    }
}
