/*
 * Starts the plug-in in a PluginHost against the shared in-process SailPlay server and checks what
 * it registers on load: the points payment system, its two buttons and the external check-in
 * operation. It also checks that a quick check-in code scanned on a new order is taken, and that a
 * config flag leaves the order-screen button out.
 */
using System.Linq;
using Plugin.App.Services.SailPlay;
using Xunit;

namespace Program.Tests
{
    [Collection(PluginCollection.Name)]
    public class PluginStartTests
    {
        private readonly SailPlayServerFixture _sailPlay;

        public PluginStartTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        [Fact]
        public void P1_HostLoadsPluginAndItRegistersPaymentSystemHandlersAndButtons()
        {
            using var plugin = new PluginHost(_sailPlay);
            var output = plugin.Output.ToString();

            Assert.Contains("payment system sp_points", output);
            Assert.Contains("button \"Настройки SailPlay\"", output);
            Assert.Contains("button \"SailPlay\" (OrderEditScreen)", output);
            Assert.Contains("external operation YandexQuickPay.LoyaltyCheckIn", output);
            Assert.NotNull(plugin.Resolve<QuickCheckinService>());

            plugin.Host.CreateOrder();
            Assert.True(plugin.Host.Scan("oneprice:{\"gst\":{\"p_n\":\"" + SailPlayServerFixture.NewPhone() + "\"}}"));
        }

        [Fact]
        public void P1_LoyaltyButtonLeftOutWhenHidden()
        {
            // The second argument is JSON config handed to the plug-in; here it sets only
            // HideLoyaltyButton.
            using var plugin = new PluginHost(_sailPlay, "{\"HideLoyaltyButton\": true}");

            Assert.DoesNotContain("(OrderEditScreen)", plugin.Output.ToString());
            Assert.Contains("Настройки SailPlay", plugin.Output.ToString());
        }
    }
}
