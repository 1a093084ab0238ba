/*
 * Drives the plug-in's scan handling through PluginHost. Quick check-in codes, built by Code as an
 * "oneprice:" prefix plus JSON, are scanned into an order opened by Order. Each test then checks
 * the SailPlay server's users, the order's guest and external data, its promocodes and the host's
 * message log. Phone codes check guests in, and card codes find users that already exist; a
 * stopped server shows the offline path. Codes starting with YAQR carry a payment token that is
 * kept on the order, and LoyaltyCheckIn is reached as an external operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Params;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Xunit;
using static Program.Tests.SailPlayServerFixture;

namespace Program.Tests
{
    /// <summary>P2 quick check-in by QR scan and P3 YandexQuickPay codes, through the host's scans and external operations.</summary>
    [Collection(PluginCollection.Name)]
    public class QuickCheckinTests
    {
        private const int YandexQuickPay = 21016318;
        private readonly SailPlayServerFixture _sailPlay;

        public QuickCheckinTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        // A quick check-in QR: the guest's phone (p_n) or card (c_n) and a promocode.
        private static string Code(string phone, string promocode = null, string card = null) =>
            "oneprice:" + JsonConvert.SerializeObject(new { gst = phone == null && card == null ? null : new { p_n = phone, c_n = card }, p_code = promocode },
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        /// <summary>
        /// Opens an order holding two of product "1" and returns the same host. A test can then
        /// wrap its PluginHost constructor in the using declaration, or open a further order on a
        /// running host.
        /// </summary>
        private static PluginHost Order(PluginHost plugin)
        {
            plugin.Host.CreateOrder();
            plugin.Host.AddProduct("1", 2);
            return plugin;
        }

        /// <summary>
        /// The host's text dump of an order; external data shows in it as "data key = value" lines.
        /// </summary>
        private static string Describe(PluginHost plugin) => plugin.Host.Describe(plugin.Host.CurrentOrder.Id);

        /// <summary>
        /// Single throws when the order has no guest or several, so each caller also asserts that
        /// exactly one was added.
        /// </summary>
        private static Resto.Front.Api.Data.Brd.IClient Guest(PluginHost plugin) =>
            plugin.Host.Operations.GetClientById(plugin.Host.CurrentOrder.CustomerIds.Single());

        /// <summary>
        /// Counts only exact matches in the host's message log.
        /// </summary>
        private static int Count(PluginHost plugin, string message) => plugin.Host.Messages.Count(m => m == message);

        private const string LoyaltyWindow = "notification: Окно LoyaltyViewModel открыто (WPF недоступен)";

        [Fact]
        public void P2_QuickCheckinScanRegistersGuestAddsPromocodeAndOpensLoyaltyWindow()
        {
            var phone = NewPhone();
            using var plugin = Order(new PluginHost(_sailPlay));

            // Code(phone, "sale10") serializes as
            // oneprice:{"gst":{"p_n":"<phone>"},"p_code":"sale10"}; the promocode is expected back
            // upper-cased as SALE10.
            Assert.True(plugin.Host.Scan(Code(phone, "sale10")));

            // The phone was new, so an Ok status here shows that the scan itself registered the
            // guest with SailPlay.
            Assert.Equal(ResponceStatus.Ok, _sailPlay.Clients().Users.GetUserInfo(ByPhone(phone)).Data.Status);
            Assert.Equal(phone, Guest(plugin).Phones.Single(p => p.IsMain).Value);
            Assert.Contains("data CheckInType = Phone", Describe(plugin));
            Assert.Equal(new[] { "SALE10" }, plugin.Resolve<IOrderPromocodeService>().GetPromocodes(plugin.Host.CurrentOrder));
            Assert.Equal(1, Count(plugin, LoyaltyWindow));
        }

        [Fact]
        public void P2_CardCodeChecksInKnownGuestByCard()
        {
            // A card that matches no phone: NewPhone's first value 79001000001 has Substring(4)
            // 1000001, which gives the card 771000001.
            var card = "77" + NewPhone().Substring(4);
            // The user exists before the scan and auto-registration is off for this host, so the
            // check-in has to find him by card.
            _sailPlay.Clients().Users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.OriginUserId] = card });
            using var plugin = Order(new PluginHost(_sailPlay, "{\"AutoRegistrationEnabled\": false}"));

            Assert.True(plugin.Host.Scan(Code(null, card: card)));

            Assert.Equal(card, Guest(plugin).CardNumber);
            Assert.Contains("data CheckInType = Card", Describe(plugin));
            Assert.Equal(1, Count(plugin, LoyaltyWindow));
        }

        [Theory]
        [InlineData("{\"PluginDisabled\": true}", "PHONE", null)]
        [InlineData("{\"AutoRegistrationEnabled\": false}", "PHONE", "error: Не удалось получить информацию о госте.")]
        [InlineData("{}", "oneprice:{\"gst\":{\"p_n\":", "warning: Отсканирован некорректный qr-код")]
        [InlineData("{}", "oneprice:{\"gst\":{}}", "warning: Отсканирован некорректный qr-код")]
        public void P2_ScanThatChecksNoGuestInIsLeftToIikoFront(string config, string code, string message)
        {
            var phone = NewPhone();
            using var plugin = Order(new PluginHost(_sailPlay, config));

            // A false result leaves the scan to the front itself. "PHONE" is replaced by a
            // well-formed code with a fresh phone; the other two codes are truncated JSON and a
            // gst with neither phone nor card.
            Assert.False(plugin.Host.Scan(code == "PHONE" ? Code(phone) : code));

            Assert.Empty(plugin.Host.CurrentOrder.CustomerIds);
            // With PluginDisabled or auto-registration off, this shows that no user was created.
            // For the malformed codes the phone was never sent at all.
            Assert.Equal(ResponceStatusCode.ClientNotFound, _sailPlay.Clients().Users.GetUserInfo(ByPhone(phone)).Data.StatusCode);
            if (message != null) Assert.Equal(1, Count(plugin, message));
            Assert.Equal(0, Count(plugin, LoyaltyWindow));
        }

        [Theory]
        [InlineData("{}", "")]
        [InlineData("{\"ScanRule\": {\"TrimCharStart\": \"#\"}}", "#")] // the scan rule's code is the one compared
        public void P2_SameCodeTwiceWithinTwoSecondsIsHandledOnce(string config, string prefix)
        {
            using var plugin = Order(new PluginHost(_sailPlay, config));
            var code = prefix + Code(NewPhone());

            Assert.True(plugin.Host.Scan(code));
            // Both scans are accepted, so only the single loyalty-window count shows that the
            // repeat was swallowed.
            Assert.True(plugin.Host.Scan(code));

            Assert.Equal(1, Count(plugin, LoyaltyWindow));
        }

        [Theory]
        [InlineData("NOPE", "Промокод не был найден.")]
        [InlineData("STAFF15", "Промокод не доступен.")]
        public void P2_UnknownOrUnavailablePromocodeShowsItsNotificationAndIsNotAdded(string promocode, string notification)
        {
            using var plugin = Order(new PluginHost(_sailPlay));

            Assert.True(plugin.Host.Scan(Code(NewPhone(), promocode)));

            // The failure is logged with its reason while the guest check-in still goes through,
            // as the last two asserts show.
            Assert.Contains("Ошибка добавления промокода: " + notification, plugin.Output.ToString());
            Assert.Empty(plugin.Resolve<IOrderPromocodeService>().GetPromocodes(plugin.Host.CurrentOrder));
            Assert.Single(plugin.Host.CurrentOrder.CustomerIds);
        }

        [Fact]
        public void P2_OfflineOrderGetsIikoClientByPhoneOnly()
        {
            // A server of its own rather than the collection's shared one, so stopping it does not
            // disturb the other tests.
            var offline = new SailPlayServerFixture();
            offline.Dispose(); // SailPlay doesn't answer
            var phone = NewPhone();
            using var plugin = Order(new PluginHost(offline));

            // The promocode in the code is not added while offline; the guest still gets an iiko
            // client by phone.
            Assert.True(plugin.Host.Scan(Code(phone, "SALE10")));

            Assert.Equal(phone, Guest(plugin).Phones.Single(p => p.IsMain).Value);
            Assert.Contains("data OfflineModeEnabled = True", Describe(plugin));
            Assert.Empty(plugin.Resolve<IOrderPromocodeService>().GetPromocodes(plugin.Host.CurrentOrder));
            Assert.Equal(1, Count(plugin, LoyaltyWindow));

            // Order(plugin) opens a second order on the same host, and that order is put into
            // offline mode before the card code is scanned.
            Order(plugin).Host.CurrentOrder.SetOfflineMode(plugin.Resolve<IExternalDataService>(), null);
            plugin.Host.Scan(Code(null, card: "12345678")); // a card: offline, iiko knows guests by phone only
            Assert.Empty(plugin.Host.CurrentOrder.CustomerIds);
        }

        [Fact]
        public void P3_YaqrCodeHandsTokenWithGuestToYandexQuickPayAndLoyaltyCheckInMarksOrderReady()
        {
            using var plugin = Order(new PluginHost(_sailPlay));
            // The token prefix is followed directly by a quick check-in code, e.g.
            // YAQRtoken-1oneprice:{"gst":{"p_n":"<phone>"}}. The stored token is this whole
            // string.
            var code = "YAQRtoken-1" + Code(NewPhone());

            Assert.True(plugin.Host.Scan(code));

            var order = plugin.Host.CurrentOrder;
            Assert.Contains($"data YandexQuickPay.token = {code} (private)", Describe(plugin));
            Assert.Contains($"data YandexQuickPay.guest = {order.CustomerIds.Single()} (private)", Describe(plugin));
            Assert.Contains("data ready_to_ya_pay = True", Describe(plugin));
            Assert.Equal(1, Count(plugin, "notification: Токен оплаты успешно сохранён"));

            // YandexQuickPay asks the loyalty plug-in to check in its code on another order
            plugin.Host.CreateOrder();
            // The JSON request carries the scanned value and the id of the new order; the answer
            // is UTF-8 text.
            var request = JsonConvert.SerializeObject(new { ScanValue = code, OrderId = plugin.Host.CurrentOrder.Id });
            Assert.Equal("true", Encoding.UTF8.GetString(plugin.Host.CallExternalOperation(YandexQuickPay, "YandexQuickPay", "LoyaltyCheckIn", Encoding.UTF8.GetBytes(request))));
            Assert.Contains("data ready_to_ya_pay = True", Describe(plugin));
        }

        [Fact]
        public void P3_TokenOfAClosedOrderRefusedByYandexQuickPayShowsError()
        {
            using var plugin = Order(new PluginHost(_sailPlay));
            var order = plugin.Host.CurrentOrder;
            // The order is closed before the token is handed over, which is the case the refusal
            // covers.
            plugin.Host.Close();

            plugin.Resolve<ICpqrHandleService>().InvokeCpqr("YAQRtoken-2", order, null);

            Assert.Equal(1, Count(plugin, "error: YandexQuickPay не подтвердил приём токена оплаты."));
            Assert.DoesNotContain("YandexQuickPay.token", plugin.Host.Describe(order.Id));
        }

        [Fact]
        public void P3_LoyaltyWindowScansAndPaymentTypeGoThroughYandexQuickPay()
        {
            using var plugin = Order(new PluginHost(_sailPlay));
            var cpqr = plugin.Resolve<ICpqrHandleService>();
            var order = plugin.Host.CurrentOrder;

            // a bare token goes to YandexQuickPay without a guest; a quick check-in comes back to be checked in
            Assert.Null(cpqr.OnScan("YAQRtoken-3", order));
            Assert.Contains("data YandexQuickPay.token = YAQRtoken-3 (private)", Describe(plugin));
            Assert.Contains("data YandexQuickPay.guest = - (private)", Describe(plugin));
            var phone = NewPhone();
            // After a token, a code with a phone comes back from OnScan as the parsed quick
            // check-in, with its guest phone taken from p_n.
            Assert.Equal(phone, cpqr.OnScan("YAQRtoken-4" + Code(phone), order).GuestInfo.PhoneNumber);
            // A code with a promocode and no gst returns null and logs an error, and the token
            // from the first scan is kept, as the next two asserts show.
            Assert.Null(cpqr.OnScan("YAQRtoken-5" + Code(null, "SALE10"), order));
            Assert.Equal(1, Count(plugin, "error: YAQR содержит некорректные данные быстрого чекина."));
            Assert.Contains("data YandexQuickPay.token = YAQRtoken-3 (private)", Describe(plugin));

            var yandexPay = plugin.Host.PaymentTypes.Single(t => t.SystemKey == "yandex_pay");
            Assert.Equal(yandexPay.Id, plugin.Resolve<IOrderPaymentService>().GetYandexQuickPayPaymentType().Id);
        }
    }
}
