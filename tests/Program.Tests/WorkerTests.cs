/*
 * Tests the plugin's background workers by resolving each from a PluginHost and calling Elapsed
 * directly, then checking host orders, the cache, the console log or the loyalty server fixture.
 * P9–P11 use the shared SailPlayServerFixture, so each creates guests with fresh phones from
 * NewPhone. P12 and P16 use a fresh fixture of their own, so server state from other tests does
 * not affect them. Where a worker runs on a timer, Stop is called before Elapsed so the test's
 * single pass does not race a scheduled one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Clients.SailPlay.Params;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Orders;
using Xunit;
using static Program.Tests.SailPlayServerFixture;
using CartProduct = Clients.SailPlay.Models.Product;
using HostProduct = IikoFront.Product;

namespace Program.Tests
{
    /// <summary>Background workers P9–P12 (their Elapsed driven directly) and the nomenclature sync P16.</summary>
    [Collection(PluginCollection.Name)]
    public class WorkerTests
    {
        private const string ScannedKey = "lorneno.iikowaiter.checkinscannedvalue";
        private readonly SailPlayServerFixture _sailPlay;

        public WorkerTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        /// <summary>
        /// Polls done every 50 ms and fails the test once 30 seconds have passed. done is checked
        /// before the timeout, so a condition that is already true returns at once.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void P9_CheckInWorkerAddsTheGuestOfAScannedCardOrPhoneAndLeavesOtherOrdersAlone()
        {
            // The card-length range 6-8 is what lets a number too long for the range be told apart
            // from one of valid length.
            using var plugin = new PluginHost(_sailPlay, "{\"RangeCountCharCardNumber\": \"6-8\"}");
            var users = _sailPlay.Clients().Users;
            // longCard drops two characters of a phone and card drops four, so longCard is always
            // two characters longer than card.
            string phone = NewPhone(), card = NewPhone().Substring(4), billed = NewPhone(), unknownCard = NewPhone().Substring(4), longCard = NewPhone().Substring(2);
            foreach (var guest in new[] { phone, billed })
                users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.UserPhone] = guest });
            foreach (var guest in new[] { card, longCard })
                users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.OriginUserId] = guest });
            var host = plugin.Host;
            var credentials = host.Operations.AuthenticateByPin("2222");

            // Each order gets a product and, if asked, a pre-check before the scanned value is
            // attached as external data. The worker therefore sees the order in the state it was
            // left in.
            IOrder Order(string scanned, bool bill = false)
            {
                var order = host.CreateOrder();
                host.AddProduct("1");
                if (bill) host.Bill();
                host.Back();
                // Attaches the scanned card or phone under ScannedKey, the key the worker reads.
                host.Operations.AddOrderExternalData(ScannedKey, scanned, true, order, credentials);
                return order;
            }

            // a known card, a known phone, a card SailPlay does not know, a known card longer than the range, a known phone after the pre-check
            var orders = new[] { Order(card), Order("+" + phone), Order(unknownCard), Order(longCard), Order(billed, true) };
            // Stop before Elapsed leaves exactly one synchronous pass, so the asserted state is
            // that pass's result.
            var worker = plugin.Resolve<CheckInWorker>();
            worker.Stop();
            worker.Elapsed();

            (string guest, string scanned) State(IOrder order)
            {
                // The order is fetched again by Id so the check sees the worker's changes rather
                // than the earlier copy.
                order = host.Operations.GetOrderById(order.Id);
                var client = order.CustomerIds.Select(host.Operations.GetClientById).SingleOrDefault();
                return (client?.CardNumber ?? client?.Phones.Single().Value, host.Operations.TryGetOrderExternalDataByKey(order, ScannedKey));
            }

            // A matched guest is attached and the scanned value cleared. An unknown card, an
            // over-long card and a billed order keep their scanned value and get no guest. The
            // phone was scanned with a leading plus but matches the guest stored without one.
            Assert.Equal(new[] { (card, null), (phone, null), (null, unknownCard), (null, longCard), ((string)null, billed) }, orders.Select(State));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void P10_DeliveryCheckInWorkerTakesThePromocodeAndRemovesServiceProductsOnce(bool sendingDelivery)
        {
            // SendingDeliveryWithoutSource is on, so sendingDelivery alone decides whether this
            // sourceless delivery is handled.
            using var plugin = new PluginHost(_sailPlay,
                "{\"OrderHandlingRule\": {\"SendingDeliveryOrders\": " + sendingDelivery.ToString().ToLower() + ", \"SendingDeliveryWithoutSource\": true}}");
            var host = plugin.Host;
            var phone = NewPhone(); // a guest with 100 points (a 1000 purchase: 50 accrued, 50 for the big order)
            _sailPlay.Clients().Users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.UserPhone] = phone });
            _sailPlay.Clients().Purchases.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
            {
                [CreatePurchaseParam.OrderNum] = "seed " + phone,
                [CreatePurchaseParam.Cart] = new Dictionary<int, CartProduct> { [1] = new CartProduct { Sku = "seed", Price = 1000, Quantity = 1 } }
            }, ByPhone(phone));
            var order = host.CreateDeliveryOrder(phone);
            host.AddProduct("1");
            // 900 carries the promocode through its third argument; 900 and 901 are the service
            // products the worker removes.
            host.AddProduct("900", 1, "sale10");
            host.AddProduct("901");
            host.Back();
            var worker = plugin.Resolve<DeliveryCheckInWorker>();
            worker.Stop();
            worker.Elapsed();

            string[] Numbers() => host.Operations.GetOrderById(order.Id).Items.OfType<IOrderProductItem>().Select(i => i.Product.Number).ToArray();
            var promocodes = plugin.Resolve<IOrderPromocodeService>().GetPromocodes(host.Operations.GetOrderById(order.Id));
            // With delivery sending off, the worker leaves items and promocodes untouched.
            if (!sendingDelivery)
            {
                Assert.Equal(new[] { "1", "900", "901" }, Numbers());
                Assert.Empty(promocodes);
                return;
            }

            Assert.Equal(new[] { "1" }, Numbers());
            Assert.Equal(new[] { "SALE10" }, promocodes);
            // the write-off as the sp_points payment: half of the cart after SALE10 (162)
            Assert.Equal(new[] { ("sp_points", 81m) }, host.Operations.GetOrderById(order.Id).Payments.Select(p => (host.Operations.GetPaymentSystemKey(p.Type), p.Sum)));

            // the removal is recorded: a service product added later stays
            host.Edit(order.Number);
            host.AddProduct("901");
            host.Back();
            worker.Elapsed();
            Assert.Equal(new[] { "1", "901" }, Numbers());

            // closing writes the points off in SailPlay (PointProcessor.Pay), 5 % of the rest (81) accrued
            host.Edit(order.Number);
            Assert.True(host.Close());
            // The guest had 100 points; 81 were written off, leaving 19, so 23 means 4 points were
            // accrued on the 81 paid otherwise.
            Assert.Equal(23m, _sailPlay.Clients().Users.GetUserInfo(ByPhone(phone)).Data.Points.Confirmed);
        }

        [Fact]
        public void P11_TagsWorkerRefreshesVisibleAndManualTagsFromSailPlayAndLogsThem()
        {
            using var plugin = new PluginHost(_sailPlay);
            var worker = plugin.Resolve<TagsWorker>();
            worker.Stop();
            var cache = plugin.Resolve<IAppCache>();
            // Stale lists are planted under the cache keys the user service reads. Tags that still
            // match afterwards prove Elapsed replaced them rather than leaving the cached values.
            foreach (var category in new[] { "Visible", "Manual" })
                cache.Add("SailPlayUserService GetCategoryTags " + category, new List<TagModel> { new TagModel { TagValue = "stale" } });

            // ConsoleLog runs Elapsed and returns what it wrote, so the log assertions cover that
            // pass only.
            var log = PluginHost.ConsoleLog(worker.Elapsed);

            var userService = plugin.Resolve<ISailPlayUserService>();
            foreach (var category in _sailPlay.Seed["tag_categories"])
            {
                var name = (string)category["name"];
                var tags = category["tags"].Select(t => (string)t).ToArray();
                // Category names in the seed must parse as TagCategoryName values, or Enum.Parse
                // throws.
                Assert.Equal(tags, userService.GetCategoryTags((TagCategoryName)Enum.Parse(typeof(TagCategoryName), name)).Select(t => t.TagValue));
                Assert.Contains($"Updated list of category {name} tags: [{string.Join(", ", tags.Select(t => "\"" + t + "\""))}]", log);
            }
        }

        [Fact]
        public void P12_CheckAttributeWorkerCreatesTheMissingPurchaseAttributes()
        {
            // A fresh server starts without the purchase attributes, so all four aliases must come
            // from this Elapsed.
            using var sailPlay = new SailPlayServerFixture();
            using var plugin = new PluginHost(sailPlay);
            plugin.Resolve<CheckAttributeWorker>().Elapsed();

            var aliases = sailPlay.Clients().Purchases.GetPurchaseAttribute().Data.Attributes.Select(a => a.Alias).OrderBy(a => a);
            // The aliases are sorted before comparison, so the order of creation does not matter.
            Assert.Equal(new[] { "child_orders", "delivery_type", "is_order_split", "payment_type" }, aliases);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void P16_NomenclatureSyncSendsGroupsAndProductsThenOnlyWhatChanged(bool byId)
        {
            using var sailPlay = new SailPlayServerFixture();
            using var plugin = new PluginHost(sailPlay, "{\"SendNomenclatureById\": " + byId.ToString().ToLower() + "}");
            var host = plugin.Host;
            var clients = sailPlay.Clients();
            // The SKU is the product Id or its Number, matching SendNomenclatureById.
            string Sku(HostProduct product) => byId ? product.Id.ToString() : product.Number;
            // the start's background sync has sent every product (it keeps what it sent in the cache); a sync of ours then sends nothing new
            var cache = plugin.Resolve<IAppCache>();
            // Waits until the startup sync has cached a fingerprint for every product, so the
            // later sends compare against it.
            WaitFor(() => host.Products.All(p => cache.Get<string>(Plugin.Constants.SailPlayBasketProductFingerprintKeyPrefix + Sku(p)) != null));
            var basketService = plugin.Resolve<ISailPlayBasketService>();
            basketService.SendNomenclature();

            // the basket's names of every host product and its category, as calc shows them (another price each time: calc answers are cached)
            var price = 100;
            (string, string)[] Basket() => clients.Purchases.Calc(new Dictionary<CalcParam, object>
                {
                    [CalcParam.Cart] = host.Products.Select((p, i) => (p, i)).ToDictionary(x => x.i + 1, x => new CartProduct { Sku = Sku(x.p), Price = ++price, Quantity = 1 })
                }).Data.Cart.Positions.OrderBy(p => p.Num).Select(p => (p.Product?.Name, p.Category?.Name)).ToArray();

            Assert.Equal(host.Products.Select(p => (p.Name, p.Parent.Name)), Basket());

            var latte = host.Products.Single(p => p.Number == "2");
            // The product is renamed on the server only; the local fingerprint is unchanged.
            clients.Basket.EditProduct("Латте из SailPlay", Sku(latte), byId ? latte.Parent.Id.ToString() : latte.Parent.Name);
            basketService.SendNomenclature(); // nothing changed in iiko: nothing is sent
            // Index 1 assumes the latte is the second host product. The server-side name surviving
            // shows an unchanged product is not resent.
            Assert.Equal(("Латте из SailPlay", "Напитки"), Basket()[1]);

            // A local rename changes the fingerprint, so the next send overwrites the server name.
            latte.Name = "Латте 0,4";
            basketService.SendNomenclature();
            Assert.Equal(host.Products.Select(p => (p.Name, p.Parent.Name)), Basket());
        }
    }
}
