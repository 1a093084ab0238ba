/*
 * Checks three rules of the SailPlay client library without any server: how a failed RestSharp
 * response is classified as SailPlay being unavailable, how request parameters become the strings
 * SailPlay receives, and when an account configuration counts as valid. The classifier tests build
 * responses by hand and pass them by ref. ProcessAvailabilityState may replace the error, or the
 * response itself when it is null, so each test reads the variable back after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Exceptions;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Helpers;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using RestSharp;
using Xunit;

namespace Program.Tests
{
    /// <summary>The rules the library's jobs rest on: failure classification, request parameters, configuration check.</summary>
    public class ClientRulesTests
    {
        /// <summary>
        /// Each row pairs a failure with the reason it should be classified as, and null means the
        /// failure is not about reaching SailPlay and must be left untouched. A SocketException
        /// wrapped in HttpRequestException counts as a connection problem. An authentication
        /// failure or an HTTP protocol error, where the server did answer, is not classified.
        /// </summary>
        public static IEnumerable<object[]> Failures() => new[]
        {
            new object[] { new TimeoutException(), SailPlayFailureReason.Timeout },
            new object[] { new TaskCanceledException(), SailPlayFailureReason.Timeout },
            new object[] { new WebException("dns", WebExceptionStatus.NameResolutionFailure), SailPlayFailureReason.Dns },
            new object[] { new WebException("refused", WebExceptionStatus.ConnectFailure), SailPlayFailureReason.Connection },
            new object[] { new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused)), SailPlayFailureReason.Connection },
            new object[] { new AuthenticationException("Plugin is not configured"), null },
            new object[] { new WebException("protocol", WebExceptionStatus.ProtocolError), null },
        };

        [Theory, MemberData(nameof(Failures))]
        public void ClassifierTellsUnavailabilityFromOtherFailures(Exception exception, SailPlayFailureReason? expected)
        {
            // ErrorMessage is set because the classified message is built from it.
            var response = new RestResponse<object> { ErrorException = exception, ErrorMessage = exception.Message };
            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
            if (expected == null)
            {
                // An unclassified failure keeps the very same exception object, not a wrapper or a
                // copy.
                Assert.Same(exception, response.ErrorException);
                return;
            }

            // A classified failure is wrapped, keeping the original as InnerException, and its
            // message gets the reason as a prefix. A refused connection, for example, gives
            // "Connection problem. refused".
            var notAvailable = Assert.IsType<SailPlayNotAvailableException>(response.ErrorException);
            Assert.Same(exception, notAvailable.InnerException);
            Assert.Equal($"{expected} problem. {exception.Message}", response.ErrorMessage);
        }

        [Fact]
        public void ClassifierTreatsTimedOutAndMissingResponses()
        {
            // A response that timed out at transport level counts as Timeout even with no
            // exception attached.
            Assert.True(SailPlayAvailabilityClassifier.TryClassifyFailure(new RestResponse { ResponseStatus = ResponseStatus.TimedOut }, out var reason));
            Assert.Equal(SailPlayFailureReason.Timeout, reason);
            // A null response, where no client produced anything, is classified as Configuration.
            Assert.True(SailPlayAvailabilityClassifier.TryClassifyFailure((RestResponse)null, out reason));
            Assert.Equal(SailPlayFailureReason.Configuration, reason);
            RestResponse<UserData> typed = null; // a client that gave no response: a configuration failure, typed or not
            // Passing null by ref lets the classifier put a new response in its place. With no
            // original message, the text ends right after the prefix.
            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref typed);
            Assert.Equal("Configuration problem. ", Assert.IsType<SailPlayNotAvailableException>(typed.ErrorException).Message);
            // A completed response is no failure, so false is returned.
            Assert.False(SailPlayAvailabilityClassifier.TryClassifyFailure(new RestResponse { ResponseStatus = ResponseStatus.Completed }, out _));
        }

        /// <summary>
        /// Maps the request's parameters by name. ToDictionary throws on a repeated name and the
        /// cast expects every value to be a string already, so both are checked as well.
        /// </summary>
        private static Dictionary<string, string> Sent(RestRequest request) =>
            request.Parameters.ToDictionary(p => p.Name, p => (string)p.Value);

        [Fact]
        public void RequestParametersFollowSailPlayFormats()
        {
            // One request covers each conversion. A DateTime keeps only its date, so 23:59 does
            // not roll into the next day. A DateTimeOffset of 01:00 at +03:00 gives its own date
            // 2024-03-05, not the UTC date 2024-03-04. Gender.Female is sent as its number and
            // Gender.None is left out. Nulls are skipped whether typed or not, a list becomes a
            // JSON array with Cyrillic kept as is, and enum keys are sent under their SailPlay
            // names.
            var request = new RestRequest()
                .AddParameterIfNotNull("birth_date", (object)new DateTime(1990, 5, 1, 23, 59, 0))
                .AddParameterIfNotNull("since", (object)new DateTimeOffset(2024, 3, 5, 1, 0, 0, TimeSpan.FromHours(3)))
                .AddParameterIfNotNull("sex", (object)Gender.Female)
                .AddParameterIfNotNull("no_sex", (object)Gender.None)
                .AddParameterIfNotNull("missing", (object)null)
                .AddParameterIfNotNull("missing_text", (string)null)
                .AddParameterIfNotNull("first_name", (object)"Анна")
                .AddParameterIfNotNull("history", (object)1)
                .AddParameterIfNotNull("tags", (object)new List<string> { "VIP", "Веган" })
                .AddParameterIfNotNull(new KeyValuePair<UserIdParam, object>(UserIdParam.OriginUserId, "C-1"))
                .AddParameterIfNotNull(new KeyValuePair<CalcParam, object>(CalcParam.DiscountPointsWriteoff, 150))
                .AddParameterIfNotNull(new KeyValuePair<ToUserParam, object>(ToUserParam.ToPhone, null));

            // The comparison ignores order but needs exactly these eight names, so any skipped
            // parameter that was sent anyway fails it.
            Assert.Equal(new Dictionary<string, string>
            {
                ["birth_date"] = "1990-05-01", ["since"] = "2024-03-05", ["sex"] = "2", ["first_name"] = "Анна", ["history"] = "1",
                ["tags"] = "[\"VIP\",\"Веган\"]", ["origin_user_id"] = "C-1", ["discount_points_writeoff"] = "150",
            }, Sent(request));
        }

        [Fact]
        public void ParamEnumsNameTheirSailPlayParameters()
        {
            // Enum.GetValues returns members in value order, so UserIdParam must have exactly
            // these two members in this order.
            Assert.Equal(new[] { "user_phone", "origin_user_id" }, Enum.GetValues(typeof(UserIdParam)).Cast<Enum>().Select(e => e.GetParamName()));
            Assert.Equal(new[] { "from_phone", "from_oid", "to_phone", "to_oid" },
                new Enum[] { FromUserParam.FromPhone, FromUserParam.FromOid, ToUserParam.ToPhone, ToUserParam.ToOid }.Select(e => e.GetParamName()));
            // For the purchase, calc and user enums only the form is checked: every member's name
            // must be lowercase letters and underscores.
            Assert.All(Enum.GetValues(typeof(CreatePurchaseParam)).Cast<Enum>().Concat(Enum.GetValues(typeof(CalcParam)).Cast<Enum>())
                .Concat(Enum.GetValues(typeof(CreateUserParam)).Cast<Enum>()).Concat(Enum.GetValues(typeof(UpdateUserParam)).Cast<Enum>()),
                e => Assert.Matches("^[a-z_]+$", e.GetParamName()));
            Assert.Equal("order_num", CreatePurchaseParam.OrderNum.GetParamName());
        }

        /// <summary>
        /// The first row is the baseline and each other row breaks one field. The server must be an
        /// absolute http or https address, and a local port is fine. The department id, key and pin
        /// must be present, not blank and not "0".
        /// </summary>
        [Theory]
        [InlineData("https://sailplay.ru", "1001", "key", "4321", true)]
        [InlineData("http://127.0.0.1:8085/", "1001", "key", "4321", true)]
        [InlineData("ftp://sailplay.ru", "1001", "key", "4321", false)]
        [InlineData("sailplay.ru", "1001", "key", "4321", false)]
        [InlineData(" ", "1001", "key", "4321", false)]
        [InlineData("https://sailplay.ru", "0", "key", "4321", false)]
        [InlineData("https://sailplay.ru", "1001", " ", "4321", false)]
        [InlineData("https://sailplay.ru", "1001", "0", "4321", false)]
        [InlineData("https://sailplay.ru", "1001", "key", null, false)]
        [InlineData("https://sailplay.ru", "1001", "key", "0", false)]
        public void ConfigIsValidOnlyWithServerAndDepartmentCredentials(string server, string id, string key, string pin, bool valid)
        {
            Assert.Equal(valid, new SailPlayConfig { Server = server, StoreDepartmentId = id, StoreDepartmentKey = key, PinCode = pin }.IsValid());
        }
    }
}
