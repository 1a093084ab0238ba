/*
 * Drives whole till scenarios through PluginHost against the shared SailPlay fixture: checking a
 * guest in by QR code, going to the payment screen where the plug-in adds its discount and points
 * payment, closing orders, and checking what SailPlay recorded. Guest creates a fresh SailPlay
 * user and seeds 100 points with a 1000 purchase whose order number starts with "seed". History
 * leaves those purchases out, so each test sees only its own. PointsOrder builds the common order,
 * and SailPlayDown repoints the account at a free local port so later SailPlay calls find no
 * server. Expected sums follow from 1000 of products, the 10 % SALE10 promocode and 5 % accrual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Xunit;
using static Program.Tests.SailPlayServerFixture;

namespace Program.Tests
{
    /// <summary>P5–P8: payment screen, SailPlay discount, points payment, sending purchases (5 % accrual, write-off up to half the cart).</summary>
    [Collection(PluginCollection.Name)]
    public class PaymentTests
    {
        private readonly SailPlayServerFixture _sailPlay;

        public PaymentTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        /// <summary>A SailPlay guest known by phone or by card only, with 100 points (a 1000 purchase: 50 accrued, 50 for the big order).</summary>
        private KeyValuePair<UserIdParam, object> Guest(bool byCard = false)
        {
            // A card guest's id is a fresh phone with a prefix, so it is unique per test, and the
            // user is created under whichever key is used.
            var guest = byCard ? new KeyValuePair<UserIdParam, object>(UserIdParam.OriginUserId, "77" + NewPhone()) : ByPhone(NewPhone());
            _sailPlay.Clients().Users.CreateUser(new Dictionary<UserIdParam, object> { [guest.Key] = guest.Value });
            Buy("seed " + guest.Value, guest);
            return guest;
        }

        private static string Phone(KeyValuePair<UserIdParam, object> guest) => (string)guest.Value;

        /// <summary>
        /// Buys one seed item for 1000. When given a test's own order number, it also makes
        /// SailPlay already hold that order.
        /// </summary>
        private void Buy(string orderNum, KeyValuePair<UserIdParam, object> user) =>
            _sailPlay.Clients().Purchases.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
            {
                [CreatePurchaseParam.OrderNum] = orderNum,
                [CreatePurchaseParam.Cart] = new Dictionary<int, Product> { [1] = new Product { Sku = "seed", Price = 1000, Quantity = 1 } }
            }, user);

        /// <summary>
        /// history: 1 asks for the purchase history, and seed purchases are filtered out by their
        /// order number prefix.
        /// </summary>
        private List<HistoryRow> History(KeyValuePair<UserIdParam, object> guest) =>
            _sailPlay.Clients().Users.GetUserInfo(guest, history: 1).Data.History.Where(h => !h.OrderNum.StartsWith("seed")).ToList();

        /// <summary>
        /// Counts confirmed points only.
        /// </summary>
        private decimal Points(KeyValuePair<UserIdParam, object> guest) => _sailPlay.Clients().Users.GetUserInfo(guest).Data.Points.Confirmed;

        /// <summary>The guest checked in by QR with SALE10 (10 %), 4 sandwiches (1000) and the intent to write off <paramref name="points"/>.</summary>
        private static IOrder PointsOrder(PluginHost plugin, KeyValuePair<UserIdParam, object> guest, decimal points, string promocode = ",\"p_code\":\"SALE10\"")
        {
            var host = plugin.Host;
            host.CreateOrder();
            // The QR text carries the guest as p_n for a phone or c_n for a card, plus the SALE10
            // promocode by default. Passing an empty promocode leaves it out.
            Assert.True(host.Scan("oneprice:{\"gst\":{\"" + (guest.Key == UserIdParam.UserPhone ? "p_n" : "c_n") + "\":\"" + guest.Value + "\"}" + promocode + "}"));
            host.AddProduct("11", 4);
            // Zero means no write-off intent is registered at all.
            if (points > 0) plugin.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(points, host.CurrentOrder);
            return host.CurrentOrder;
        }

        /// <summary>
        /// Reads the order afresh from Operations and returns (payment type name, sum) pairs.
        /// </summary>
        private static (string type, decimal sum)[] Payments(PluginHost plugin, Guid orderId) =>
            plugin.Host.Operations.GetOrderById(orderId).Payments.Select(p => (p.Type.Name, p.Sum)).ToArray();

        private static string Data(PluginHost plugin, IOrder order, string key) => plugin.Resolve<IExternalDataService>().TryGetOrderExternalData(key, order);

        /// <summary>
        /// This is the order number SailPlay knows the order by, built from its id and till number.
        /// </summary>
        private static string OrderNum(IOrder order) => order.Id.GetOrderNum(order.Number);

        /// <summary>
        /// Saves a server address on a local port found free, so later SailPlay calls find no
        /// server.
        /// </summary>
        private static void SailPlayDown(PluginHost plugin)
        {
            var config = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            var settings = config.Get();
            settings.FirstSailPlayAccount.Server = "http://127.0.0.1:" + FreePort() + "/";
            config.Save(settings);
        }

        [Fact]
        public void P5_PaymentScreenAddsCappedPointsPaymentAndSailPlayDiscount()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = PointsOrder(plugin, Guest(), 500); // the guest has 100 points

            // Going to payment is when the plug-in applies its discount and points payment.
            Assert.True(plugin.Host.GoToPayment());

            order = plugin.Host.CurrentOrder;
            // The 500 point intent is capped at the 100 points the guest has.
            Assert.Equal(new[] { ("Бонусы SailPlay", 100m) }, Payments(plugin, order.Id));
            // SALE10 takes 10 % of 1000, so the SailPlay discount is 100 and 900 remains.
            Assert.Equal(100m, order.Discounts.Single(d => d.DiscountType.Name == "SailPlay").DiscountSumByOrderItemId.Values.Sum());
            Assert.Equal(900m, order.ResultSum);
        }

        [Fact]
        public void P5_DeliveryOrderPaymentsCorrectedToTheRestAfterPoints()
        {
            // Delivery orders are handled only with these rules on, including orders without a
            // source.
            using var plugin = new PluginHost(_sailPlay, "{\"OrderHandlingRule\": {\"SendingDeliveryOrders\": true, \"SendingDeliveryWithoutSource\": true}}");
            var host = plugin.Host;
            var order = host.CreateDeliveryOrder(Phone(Guest()));
            host.AddProduct("11", 4);
            // Cash covers the full 1000 before any points, so the plug-in has to lower it.
            host.PayWith("Наличные", 1000);
            host.Edit(order.Number);
            plugin.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, host.CurrentOrder);

            Assert.True(host.GoToPayment());

            // After 100 points, cash is corrected to 900 so the payments still total 1000. The
            // pairs are sorted by sum because their order is not asserted.
            Assert.Equal(new[] { ("Наличные", 900m), ("Бонусы SailPlay", 100m) }, Payments(plugin, order.Id).OrderByDescending(p => p.sum));
        }

        [Fact]
        public void P5_SailPlayUnavailable_RetryThenContinueTakesTheOrderOffline()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = PointsOrder(plugin, Guest(), 50);
            // The guest and order were made while SailPlay was reachable, so only the payment step
            // meets the failure.
            SailPlayDown(plugin);
            plugin.Host.Answers.Enqueue("yes"); // ПОВТОРИТЬ
            plugin.Host.Answers.Enqueue("no");  // ПРОДОЛЖИТЬ

            Assert.True(plugin.Host.GoToPayment());

            // One error popup comes from the first try and one from the retry.
            Assert.Equal(2, plugin.Output.ToString().Split('\n').Count(l => l.StartsWith("[popup] ОШИБКА")));
            // Continuing marks the order for offline handling and adds no SailPlay payment.
            Assert.Equal("True", Data(plugin, order, "OfflineModeEnabled"));
            Assert.Empty(Payments(plugin, order.Id));
        }

        [Fact]
        public void P6_OrderEditScreenRemovesTheSailPlayDiscount()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = PointsOrder(plugin, Guest(), 0);
            // With no points, only the discount is added.
            plugin.Host.GoToPayment();
            Assert.NotEmpty(plugin.Host.CurrentOrder.Discounts);

            // Back and then Edit open the order editing screen, which must drop the discount and
            // restore the full 1000.
            plugin.Host.Back();
            plugin.Host.Edit(order.Number);

            Assert.Empty(plugin.Host.CurrentOrder.Discounts);
            Assert.Equal(1000m, plugin.Host.CurrentOrder.ResultSum);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void P7_PointsPaymentSendsThePurchaseAndMarksTheOrderSent(bool byCard)
        {
            using var plugin = new PluginHost(_sailPlay);
            var guest = Guest(byCard);
            var order = PointsOrder(plugin, guest, 100);
            // Adding the points type by hand is refused and returns null; only the plug-in adds
            // it, on the payment screen.
            Assert.Null(plugin.Host.PayWith("sp_points")); // not by hand
            Assert.Contains("error: Бонусы SailPlay: Данный тип оплаты не может быть добавлен вручную.", plugin.Host.Messages);
            plugin.Host.GoToPayment();

            // Closing sends the purchase with the points write-off.
            Assert.True(plugin.Host.Close());

            var purchase = History(guest).Single();
            // 1000 less 100 for SALE10 less 100 in points leaves 800, and 5 % of 800 accrues 40.
            // The guest's 100 points minus 100 plus 40 leaves 40.
            Assert.Equal((OrderNum(order), 100, 800m, 40), (purchase.OrderNum, purchase.DebitedPointsDelta, purchase.Price, purchase.PointsDelta));
            Assert.Equal(40m, Points(guest));
            // The order is flagged as sent under a key holding its own id.
            Assert.Equal("True", Data(plugin, order, "CheckSent-" + order.Id));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void P7_PointsPaymentCancelledWhenSailPlayRefuses(bool purchaseExists)
        {
            using var plugin = new PluginHost(_sailPlay);
            var guest = Guest();
            var order = PointsOrder(plugin, guest, 100);
            plugin.Host.GoToPayment();
            // With the first row, a purchase under this order's number is created first, so
            // SailPlay refuses the one the plug-in sends. The second row makes SailPlay
            // unreachable instead.
            if (purchaseExists) Buy(OrderNum(order), guest); // SailPlay answers -3006
            else SailPlayDown(plugin);

            // Close fails because the points write-off cannot be completed, so the order stays
            // New.
            Assert.False(plugin.Host.Close());

            Assert.Contains("error: Payment Бонусы SailPlay failed: Не удалось списать бонусы в SailPlay.", plugin.Host.Messages);
            Assert.Equal(OrderStatus.New, plugin.Host.Operations.GetOrderById(order.Id).Status);
            // When the purchase existed, the plug-in also removes it, leaving the history empty.
            if (purchaseExists) Assert.Empty(History(guest)); // the purchase is deleted
        }

        [Fact]
        public void P8_ClosedOrderIsSentOnceForAccrual()
        {
            using var plugin = new PluginHost(_sailPlay);
            var guest = Guest();
            var order = PointsOrder(plugin, guest, 0);
            // The modifier adds 30 as its own position, making the cart 1030.
            plugin.Host.AddModifier("100"); // syrup 30, a position of its own

            Assert.True(plugin.Host.Close());

            // 1030 less 10 % is 927, and 5 % of 927 is 46.35, accrued as 46. Adding the 100 seed
            // points gives 146.
            Assert.Equal((OrderNum(order), 0, 927m, 46), History(guest).Select(h => (h.OrderNum, h.DebitedPointsDelta, h.Price, h.PointsDelta)).Single());
            Assert.Equal(146m, Points(guest));
            // The purchase is deleted in SailPlay and the order published again, so a resend would
            // show up as a new history row.
            _sailPlay.Clients().Purchases.DeletePurchase(OrderNum(order));
            plugin.Host.Plugins[0].Notifications.Order.Publish(new EntityChangedEventArgs<IOrder>(plugin.Host.Operations.GetOrderById(order.Id))); // iikoFront tells of it again
            Assert.Empty(History(guest));
        }

        [Fact]
        public void P8_SplitOrderIsSentOnceWhenAllChildrenAreClosed()
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            var guest = Guest();
            var children = new[] { PointsOrder(plugin, guest, 0), PointsOrder(plugin, guest, 0, "") }; // SALE10 counts for both
            // Both children get the same external data naming a parent id, a parent number and all
            // child ids, which marks them as parts of one split order.
            var parentId = Guid.NewGuid();
            var credentials = host.Operations.AuthenticateByPin("2222");
            foreach (var child in children)
            {
                foreach (var data in new[] { ("ParentOrderId", parentId.ToString()), ("ParentOrderNumber", "77"), ("ChildIds", string.Join(",", children.Select(c => c.Id))) })
                    host.Operations.AddOrderExternalData(data.Item1, data.Item2, true, host.Operations.GetOrderById(child.Id), credentials);
            }

            host.Edit(children[0].Number);
            Assert.True(host.Close());
            // While one child is still open, nothing is sent.
            Assert.Empty(History(guest));
            host.Edit(children[1].Number);
            Assert.True(host.Close());

            // Once both are closed, a single purchase goes out under the parent's number: 900 per
            // child, 1800 in all.
            Assert.Equal((parentId.GetOrderNum(77), 1800m), History(guest).Select(h => (h.OrderNum, h.Price)).Single());
            SailPlayDown(plugin); // a child's write-off intent without calc: none is spread to the children
            var loyalty = plugin.Resolve<ILoyaltySailPlayService>();
            // Clearing the calc cache while SailPlay is down leaves no calculation behind the 30
            // point intent.
            loyalty.ClearCalcCache(children[0]);
            loyalty.AddProvisionalPoints(30, children[0]);
            // The other child gets no share of that intent.
            Assert.Equal(0, loyalty.GetProvisionalPoints(children[1]));
        }

        [Theory]
        [InlineData("{\"PluginDisabled\": true}")]
        [InlineData("{\"OrderHandlingRule\": {\"SendingHallOrders\": false}}")]
        public void P8_NothingSentWhenDisabledOrOrdersNotHandled(string config)
        {
            // Either the plug-in is disabled or hall orders are not to be sent.
            using var plugin = new PluginHost(_sailPlay, config);
            var guest = Guest();
            plugin.Host.CreateOrder();
            // The guest is set as the order's client by phone, not by QR.
            plugin.Host.SetClient(Phone(guest));
            plugin.Host.AddProduct("11", 4);

            Assert.True(plugin.Host.Close());

            // Closing succeeds, and SailPlay gets no purchase.
            Assert.Empty(History(guest));
        }
    }
}
