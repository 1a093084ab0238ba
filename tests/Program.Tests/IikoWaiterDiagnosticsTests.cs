/*
 * Runs the plug-in in PluginHost against the shared SailPlay server fixture to test two features.
 * The first is the HTTP server the plug-in opens for iikoWaiter, which checks a SailPlay guest
 * into an order and reports the guest's loyalty data. The second is the set of checks reported
 * through IDiagnosticService. Each waiter test takes a free port, starts the plug-in with the
 * server enabled there and calls it with a plain HttpClient, and reads the config file the plug-in
 * writes for the waiter server straight from the host's data directory. Setting changes go through
 * RemoteConfigurationService, and the running plug-in acts on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Program.Tests
{
    /// <summary>P13 the iikoWaiter loyalty endpoint and its config file, P14 the diagnostics.</summary>
    [Collection(PluginCollection.Name)]
    public class IikoWaiterDiagnosticsTests
    {
        private readonly SailPlayServerFixture _sailPlay;

        public IikoWaiterDiagnosticsTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        /// <summary>
        /// Only the waiter server section is given; the SailPlay account is filled in from the
        /// fixture by PluginHost.
        /// </summary>
        private PluginHost WaiterPlugin(int port) =>
            new PluginHost(_sailPlay, "{\"IikoWaiterServerConfig\": {\"Enabled\": true, \"Host\": \"127.0.0.1\", \"Port\": " + port + "}}");

        /// <summary>
        /// Blocks on .Result, so transport failures arrive as AggregateException. Every body is
        /// parsed as JSON, so an endpoint answering with non-JSON throws here instead of failing an
        /// assertion.
        /// </summary>
        private static (int status, JToken body) Call(int port, string method, string path, string body = null)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}/orders/{path}");
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = client.SendAsync(request).Result;
            return ((int)response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }

        private static bool Listens(int port)
        {
            // A random order id cannot exist, so a running server answers 404. Any other status
            // also gives false, and a refused connection is caught below.
            try { return Call(port, "GET", Guid.NewGuid() + "/loyalty").status == 404; }
            catch (AggregateException e) when (e.InnerException is HttpRequestException) { return false; }
        }

        /// <summary>
        /// Reads the part of the waiter server's config file that points the waiter at this
        /// plug-in's loyalty endpoint.
        /// </summary>
        private static JToken ExternalLoyalty(PluginHost plugin) => JObject.Parse(File.ReadAllText(
            Path.Combine(plugin.Host.DataDirectory, "PluginConfigs", "WaiterServer", "WaiterServerConfig.json")))["Loyalty"]["ExternalLoyalty"];

        /// <summary>
        /// Returns the id that the waiter endpoints take in their path.
        /// </summary>
        private static Guid OpenOrderAndLeave(PluginHost plugin)
        {
            plugin.Host.CreateOrder();
            plugin.Host.AddProduct("1", 2);
            plugin.Host.AddProduct("10");
            var id = plugin.Host.CurrentOrder.Id; // 480.00
            plugin.Host.Back(); // the waiter's order is not open on the till
            return id;
        }

        /// <summary>
        /// Loads the settings fresh, applies one change and saves, so the running plug-in gets a
        /// full config with only that field changed.
        /// </summary>
        private static void Save(PluginHost plugin, Action<SailPlayPluginConfig> change)
        {
            var configs = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            var config = configs.Load(); // as the settings window does
            change(config);
            configs.Save(config);
        }

        /// <summary>
        /// Each row gives how the guest is known, the sku bought, the quantity, the cart price and
        /// the expected points. The points are 5 % of the price: 800 gives 40, and 450 gives 22
        /// with the half point dropped.
        /// </summary>
        [Theory]
        [InlineData(UserIdParam.UserPhone, "2", 4, 800, 40)]
        [InlineData(UserIdParam.OriginUserId, "3", 3, 450, 22)]
        public void P13_WaiterChecksInGuestGetsWalletFavouritesAndLimitsAndCancels(UserIdParam by, string sku, int quantity, decimal price, int points)
        {
            var port = SailPlayServerFixture.FreePort();
            using var plugin = WaiterPlugin(port);
            // This is the payment type whose id the waiter config must carry as the bonus payment
            // type.
            var pointsType = plugin.Host.PaymentTypes.Single(t => t.SystemKey == "sp_points").Id;
            var loyalty = ExternalLoyalty(plugin);
            Assert.Equal((true, $"http://127.0.0.1:{port}", pointsType.ToString()),
                ((bool)loyalty["Enabled"], (string)loyalty["Url"], (string)loyalty["BonusPaymentTypeId"]));

            // a SailPlay guest (by phone, or a card without phone) who has bought the sku most
            var value = by == UserIdParam.UserPhone ? SailPlayServerFixture.NewPhone() : SailPlayServerFixture.NewPhone().Substring(4);
            // The same key and value identify the guest in every SailPlay call below.
            var guest = new KeyValuePair<UserIdParam, object>(by, value);
            var clients = _sailPlay.Clients();
            clients.Users.CreateUser(new Dictionary<UserIdParam, object> { [by] = value });
            // A single purchase of the sku makes it the guest's only product in the loyalty
            // answer.
            clients.Purchases.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
            {
                [CreatePurchaseParam.OrderNum] = "W" + value,
                [CreatePurchaseParam.Cart] = new Dictionary<int, Product> { [1] = new Product { Sku = sku, Price = price, Quantity = quantity } }
            }, guest);
            // Confirms the accrual before the plug-in is asked about the guest.
            Assert.Equal(points, clients.Users.GetUserInfo(guest).Data.Points.Confirmed);

            var order = OpenOrderAndLeave(plugin);
            // Checkin takes the phone or card value as JSON and attaches the guest to the order,
            // which Describe then shows.
            Assert.Equal(200, Call(port, "POST", order + "/checkin", "{\"value\": \"" + value + "\"}").status);
            Assert.Contains("guest: ", plugin.Host.Describe(order));
            Assert.Contains(value, plugin.Host.Describe(order));

            var (status, body) = Call(port, "GET", order + "/loyalty");
            Assert.Equal(200, status);
            // productSKUs holds the guest's most bought products, here just the one sku.
            Assert.Equal(new[] { sku }, body["productSKUs"].Values<string>());
            var wallet = body["userWallets"].Single();
            // The single wallet is the points payment type, holding the confirmed balance.
            Assert.Equal((pointsType, (decimal)points), ((Guid)wallet["id"], (decimal)wallet["balance"]));
            // In both rows, bonusSum in payment-limits equals the whole balance.
            Assert.Equal(points, (decimal)Call(port, "GET", order + "/payment-limits").body["bonusSum"]);
            plugin.Host.PaymentTypes.RemoveAll(t => t.SystemKey == "sp_points"); // not set up in iikoOffice: the balance is still shown
            Assert.Equal((decimal)points, (decimal)Call(port, "GET", order + "/loyalty").body["userWallets"].Single()["balance"]);

            // DELETE on checkin detaches the guest again.
            Assert.Equal(200, Call(port, "DELETE", order + "/checkin").status);
            Assert.DoesNotContain("guest: ", plugin.Host.Describe(order));
        }

        /// <summary>
        /// An unknown order gives 404. A well-formed phone unknown to SailPlay and a value that is
        /// neither phone nor card both give 400 with the same message.
        /// </summary>
        [Theory]
        [InlineData("unknown order", 404, "не найден")]
        [InlineData("79000000000", 400, "Не удалось получить информацию о госте в системе SailPlay")] // SailPlay: -4000
        [InlineData("not a phone or card", 400, "Не удалось получить информацию о госте в системе SailPlay")]
        public void P13_UnknownOrderOrGuestIsAnErrorAndLeavesTheOrder(string value, int expectedStatus, string message)
        {
            var port = SailPlayServerFixture.FreePort();
            using var plugin = WaiterPlugin(port);
            var order = OpenOrderAndLeave(plugin);

            // Only the first row swaps in a random order id; the other rows check in against the
            // real order.
            var (status, body) = Call(port, "POST", (value == "unknown order" ? Guid.NewGuid() : order) + "/checkin", "{\"value\": \"" + value + "\"}");

            Assert.Equal(expectedStatus, status);
            Assert.Contains(message, (string)body["message"]);
            // A failed checkin leaves no guest on the order.
            Assert.DoesNotContain("guest: ", plugin.Host.Describe(order));
        }

        [Fact]
        public void P13_PortChangeRestartsTheServerThereAndDisablingStopsIt()
        {
            // Two free ports: the server starts on the first and must move to the second.
            var (first, second) = (SailPlayServerFixture.FreePort(), SailPlayServerFixture.FreePort());
            using var plugin = WaiterPlugin(first);
            Assert.True(Listens(first));

            // The log is captured only around the port change, where stopping the old server could
            // log an error.
            var log = PluginHost.ConsoleLog(() =>
            {
                Save(plugin, c => c.IikoWaiterServerConfig.Port = second);
                // By the time Save returns, only the new port answers.
                Assert.Equal((false, true), (Listens(first), Listens(second)));
            });
            Assert.DoesNotContain("Ошибка сервера IikoWaiter", log); // the stopped server's thread ends quietly
            // The waiter's config file follows the new port.
            Assert.Equal($"http://127.0.0.1:{second}", (string)ExternalLoyalty(plugin)["Url"]);

            // Disabling stops the server and marks external loyalty disabled in the waiter file.
            // Enabling again starts it on the last saved port.
            Save(plugin, c => c.IikoWaiterServerConfig.Enabled = false);
            Assert.False(Listens(second));
            Assert.False((bool)ExternalLoyalty(plugin)["Enabled"]);

            Save(plugin, c => c.IikoWaiterServerConfig.Enabled = true);
            Assert.True(Listens(second));
        }

        [Fact]
        public void P14_DiagnosticsReportEveryCheckToTerminalMonitoring()
        {
            // With default settings, every check should pass.
            using var plugin = new PluginHost(_sailPlay);
            List<TerminalMonitoring.Sdk.Models.DiagnosticItem> items = null;
            var log = PluginHost.ConsoleLog(() => items = plugin.Resolve<IDiagnosticService>().GetDiagnosticItems().ToList()); // the monitoring stand-in logs what it accepts

            // There must be exactly five checks. They are compared sorted because the service's
            // order is not asserted.
            Assert.Equal(new[] { "config_validation", "discount_payment_type", "host_access", "plugin_user", "point_payment_type" }, items.Select(i => i.DiagnosticKey).OrderBy(k => k));
            var terminal = plugin.Resolve<ITerminalServiceConfiguration>().DeviceGuid;
            // Every item must succeed and carry this terminal's device id and the plug-in's
            // component key.
            Assert.All(items, i => Assert.Equal((true, terminal, "iiko-braleria-sailplay-cyrelia-v8"), (i.Success, i.TerminalId, i.ComponentKey)));
            // Each item must also appear in the log as accepted by monitoring.
            Assert.All(items, i => Assert.Contains($"Диагностика {i.ComponentKey} {i.DiagnosticKey}: успешно", log));
        }

        /// <summary>
        /// Each failure string lists key=reason pairs joined by "|", and any check not named must
        /// pass.
        /// </summary>
        [Theory]
        [InlineData("wrong pin", "config_validation=Wrong store department id, key or pin code")]
        [InlineData("SailPlay down", "host_access=Хост SailPlay недоступен, проверьте доступ к сети интернет.|config_validation=Не удалось валидировать конфиг. Сервис не ответил.")]
        [InlineData("pin edited in the file", "config_validation=Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.")]
        [InlineData("no plug-in user", "plugin_user=Не найден пользователь для плагина.")]
        [InlineData("no payment types", "discount_payment_type=Тип оплаты не создан.|point_payment_type=Тип оплаты не создан.")]
        public void P14_EachFailedCheckShowsItsReason(string fault, string failures)
        {
            // The other rows use the shared fixture.
            var sailPlay = _sailPlay;
            if (fault == "SailPlay down")
            {
                // A fresh fixture disposed before the plug-in starts leaves a SailPlay address
                // with no server behind it.
                sailPlay = new SailPlayServerFixture();
                sailPlay.Dispose(); // down from the start: a login of the running plug-in stays cached
            }

            using var plugin = new PluginHost(sailPlay, fault == "wrong pin" ? "{\"FirstSailPlayAccount\": {\"PinCode\": \"0000\"}}" : "{}"); // from the start: no start-up login with the right pin
            switch (fault)
            {
                case "pin edited in the file":
                    // Writes the changed pin straight into the file and bypasses Save, so the file
                    // differs from the settings the running plug-in uses. The check then reports
                    // that a restart is needed.
                    var configs = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
                    var config = configs.Load();
                    config.FirstSailPlayAccount.PinCode = "0000";
                    File.WriteAllText(configs.FilePath, JsonConvert.SerializeObject(config));
                    break;
                // Removes the user named SailPlay, which makes the plugin_user check fail.
                case "no plug-in user": plugin.Host.Users.RemoveAll(u => u.Name == "SailPlay"); break;
                // Removes both SailPlay payment types, which fails the two payment type checks.
                case "no payment types": plugin.Host.PaymentTypes.RemoveAll(t => t.SystemKey == "sp_points" || t.SystemKey == "sp_discount"); break;
            }

            var items = plugin.Resolve<IDiagnosticService>().GetDiagnosticItems().ToList();

            // Turns "a=x|b=y" into a map from key to reason. The split on '=' works only if no
            // reason contains '='.
            var expected = failures.Split('|').Select(f => f.Split('=')).ToDictionary(f => f[0], f => f[1]);
            Assert.Equal(5, items.Count);
            // A named check must fail with exactly its reason. Any other check must succeed, and
            // its description is compared with itself, so any text is accepted.
            Assert.All(items, i => Assert.Equal(expected.TryGetValue(i.DiagnosticKey, out var reason) ? (false, reason) : (true, i.Description), (i.Success, i.Description)));
        }
    }
}
