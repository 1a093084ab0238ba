/*
 * Tests the SailPlay client wrappers end to end against the fixture's server, one group per job L1
 * to L9: login, guest records, tags and custom variables, marketing actions, cart calculation,
 * purchases and their attributes, promocodes, basket nomenclature and SMS codes. Each test gets a
 * clients object from the shared fixture. Most tests register a fresh guest under a NewPhone
 * number so they don't collide on server state. The tests drive the server through the helpers
 * Cart, NewGuest, Buy and Points, and Status reads the raw JSON status where the typed Data is not
 * used. Many assertions depend on earlier calls in the same test, such as a first purchase that
 * gives the guest points before a write-off is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Exceptions;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Xunit;
using static Program.Tests.SailPlayServerFixture;

namespace Program.Tests
{
    /// <summary>The library's jobs L1–L9 through the real clients against the SailPlay stand-in (5 % accrual, write-off up to half the cart).</summary>
    [Collection(SailPlayServerCollection.Name)]
    public class ClientJobsTests
    {
        /// <summary>
        /// Fixture shared by every test in the collection; xUnit also keeps tests of one collection
        /// from running in parallel with each other.
        /// </summary>
        private readonly SailPlayServerFixture _server;

        /// <summary>
        /// xUnit passes in the collection's fixture instance.
        /// </summary>
        public ClientJobsTests(SailPlayServerFixture server) => _server = server;

        /// <summary>
        /// Reads the top-level "status" string from the raw response body, for calls whose results
        /// are checked as "ok" or "error" rather than through a typed Data object.
        /// </summary>
        private static string Status(RestResponse response) => (string)JObject.Parse(response.Content)["status"];

        /// <summary>
        /// Builds a cart keyed by 1-based position with one unit per price; for example, Cart(600,
        /// 400) gives {1: sku-1 at 600, 2: sku-2 at 400}. The second Select only re-pairs each
        /// product with the same index the first one used.
        /// </summary>
        private static Dictionary<int, Product> Cart(params decimal[] prices) =>
            prices.Select((price, i) => new Product { Sku = "sku-" + (i + 1), Price = price, Quantity = 1 })
                .Select((product, i) => (product, i)).ToDictionary(x => x.i + 1, x => x.product);

        /// <summary>
        /// Registers a new guest by phone only and fails the calling test at once if the server
        /// does not answer Ok, so later steps never run against a missing user.
        /// </summary>
        private static string NewGuest(SailPlayClients clients)
        {
            var phone = NewPhone();
            Assert.Equal(ResponceStatus.Ok, clients.Users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.UserPhone] = phone }).Data.Status);
            return phone;
        }

        /// <summary>
        /// Sends one purchase for the given user; writeOff defaults to no points, and with no
        /// promocodes an empty array is sent.
        /// </summary>
        private static RestResponse<PurchaseResponceContent> Buy(SailPlayClients clients, KeyValuePair<UserIdParam, object> user, string orderNum,
            Dictionary<int, Product> cart, int writeOff = 0, params string[] promocodes) =>
            clients.Purchases.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
            {
                [CreatePurchaseParam.OrderNum] = orderNum, [CreatePurchaseParam.Cart] = cart,
                [CreatePurchaseParam.DiscountPointsWriteoff] = writeOff, [CreatePurchaseParam.Promocodes] = promocodes
            }, user);

        /// <summary>
        /// Confirmed point balance of the guest with this phone, read fresh from the server on each
        /// call.
        /// </summary>
        private static decimal Points(SailPlayClients clients, string phone) => clients.Users.GetUserInfo(ByPhone(phone)).Data.Points.Confirmed;

        [Fact]
        public void L1_LogsInAndCarriesTheTokenOnEveryCall()
        {
            var clients = _server.Clients();
            // Login must succeed and return a non-blank token before any other call is tried.
            var login = clients.Login.Login().Data;
            Assert.Equal(ResponceStatus.Ok, login.Status);
            Assert.False(string.IsNullOrWhiteSpace(login.Token));
            // the stand-in answers -4000 only to a call with a valid token and store department
            Assert.Equal(ResponceStatusCode.ClientNotFound, clients.Users.GetUserInfo(ByPhone(NewPhone())).Data.StatusCode);
        }

        [Fact]
        public void L1_WrongPinIsAnAuthenticationError()
        {
            var config = _server.Config();
            // Overrides only the PIN in an otherwise valid fixture config, so the login is
            // expected to fail on authentication alone.
            config.PinCode = "1111";
            var clients = _server.Clients(config);
            Assert.Equal(ResponceStatus.Error, clients.Login.Login().Data.Status);
            // After the failed login the next call carries an AuthenticationException and no Data,
            // rather than a server error body.
            var info = clients.Users.GetUserInfo(ByPhone(NewPhone()));
            Assert.IsType<AuthenticationException>(info.ErrorException);
            Assert.Null(info.Data);
        }

        [Fact]
        public void L1_UnconfiguredPluginCallsNothing()
        {
            // Config built by hand instead of from the fixture; the test expects it to count as
            // not configured, so login, user calls and SMS all fail with that message or with no
            // data.
            var clients = new SailPlayClients(() => new SailPlayConfig { StoreDepartmentId = "1001", StoreDepartmentKey = "0", PinCode = "4321" });
            Assert.Equal("Plugin is not configured", clients.Login.Login().ErrorMessage);
            var info = clients.Users.GetUserInfo(ByPhone(NewPhone()));
            Assert.IsType<AuthenticationException>(info.ErrorException);
            Assert.Equal("Plugin is not configured", info.ErrorMessage);
            Assert.Null(clients.Sender.SendSmsCode(NewPhone()).Data);
        }

        [Fact]
        public void L1_ServerDownIsNotAvailable()
        {
            var config = _server.Config();
            // Points the clients at a free local port where nothing listens, so every call fails
            // to connect; the error message begins with the Connection failure reason.
            config.Server = $"http://127.0.0.1:{FreePort()}/";
            var clients = _server.Clients(config);
            var login = clients.Login.Login();
            Assert.IsType<SailPlayNotAvailableException>(login.ErrorException);
            Assert.StartsWith(nameof(SailPlayFailureReason.Connection), login.ErrorMessage);
            Assert.IsType<SailPlayNotAvailableException>(clients.Users.GetUserInfo(ByPhone(NewPhone())).ErrorException);
        }

        [Fact]
        public void L2_CreatesFindsUpdatesAndMergesGuests()
        {
            var clients = _server.Clients();
            var users = clients.Users;
            // Prefixes and NewPhone keep the phone, new phone and card unique across runs.
            string phone = NewPhone(), newPhone = NewPhone(), card = "C" + NewPhone();
            var byPhone = new Dictionary<UserIdParam, object> { [UserIdParam.UserPhone] = phone };
            Assert.Equal(ResponceStatus.Ok, users.CreateUser(byPhone, new Dictionary<CreateUserParam, object>
            {
                [CreateUserParam.FirstName] = "Анна", [CreateUserParam.Sex] = Gender.Female, [CreateUserParam.BirthDate] = new DateTime(1990, 5, 1, 15, 30, 0)
            }).Data.Status);
            // A second create with the same phone must fail because the guest already exists.
            Assert.Equal(ResponceStatus.Error, users.CreateUser(byPhone).Data.Status);
            var info = users.GetUserInfo(ByPhone(phone)).Data;
            // Birth date was sent with a time of 15:30 and is expected back as the date alone.
            Assert.Equal(("Анна", Gender.Female, (DateTime?)new DateTime(1990, 5, 1)), (info.FirstName, info.Sex, info.BirthDate));
            Assert.Equal(ResponceStatusCode.ClientNotFound, users.GetUserInfo(ByPhone(NewPhone())).Data.StatusCode);

            // The update changes the last name and the phone together; the first name must
            // survive, and the old phone must stop finding the guest.
            var updated = users.UpdateUser(ByPhone(phone), new Dictionary<UpdateUserParam, object>
                { [UpdateUserParam.LastName] = "Петрова", [UpdateUserParam.NewPhone] = newPhone }).Data;
            Assert.Equal(("Петрова", "Анна", newPhone), (updated.LastName, updated.FirstName, updated.Phone));
            Assert.Equal(ResponceStatusCode.ClientNotFound, users.GetUserInfo(ByPhone(phone)).Data.StatusCode);

            var byCard = new KeyValuePair<UserIdParam, object>(UserIdParam.OriginUserId, card);
            // Second guest known only by an origin user id (the card); its create result is not
            // checked, and the purchase below is what gives it points.
            users.CreateUser(new Dictionary<UserIdParam, object> { [UserIdParam.OriginUserId] = card });
            Assert.Equal(100, Buy(clients, byCard, "M" + card, Cart(1000)).Data.Purchase.PointsDelta); // 5 % of 1000 + 50 for an order from 1000
            // Merges the card guest into the phone guest: the target keeps its Id, takes over the
            // card as OriginUserId and gains the card's 100 points.
            var merged = users.MergeUsers(new KeyValuePair<FromUserParam, object>(FromUserParam.FromOid, card),
                new KeyValuePair<ToUserParam, object>(ToUserParam.ToPhone, newPhone)).Data;
            Assert.Equal((updated.Id, card, 100m), (merged.Id, merged.OriginUserId, merged.Points.Confirmed));
            // After the merge, a lookup by card resolves to the target guest.
            Assert.Equal(updated.Id, users.GetUserInfo(byCard).Data.Id);
        }

        [Fact]
        public void L3_AddsListsAndRemovesTagsOfSeededCategories()
        {
            var clients = _server.Clients();
            var users = clients.Users;
            var guest = ByPhone(NewGuest(clients));
            // Adds two tags with cashier details; the response lists them in the order sent.
            var added = users.AddUserTags(guest, new AddTagsParams { CashierId = Guid.NewGuid(), CashierName = "Кассир" }, new List<string> { "VIP", "Любит тишину" }).Data;
            Assert.Equal(new[] { "VIP", "Любит тишину" }, added.Events.Select(e => e.Name));
            Assert.Equal(new[] { "VIP" }, users.GetUserTags(guest, new List<string> { "VIP" }).Data.Events.Select(e => e.Name));
            // Removal returns a raw body, so only its status string is checked.
            Assert.Equal("ok", Status(users.RemoveUserTags(guest, new List<string> { "VIP" })));
            Assert.Equal(new[] { "Любит тишину" }, users.GetUserTags(guest).Data.Events.Select(e => e.Name));

            // Visible is a category the server seeds; its tags come back in seeded order.
            var visible = users.GetCategoriesList().Data.Data.Single(c => c.Name == "Visible");
            Assert.True(visible.IsCategory);
            Assert.Equal(new[] { "VIP", "Постоянный гость" }, users.GetCategoryTags(visible.Id).Data.Data.Select(t => t.Name));
        }

        [Fact]
        public void L3_KeepsCustomVarsAndGivesLoyaltyStatusAttribute()
        {
            var clients = _server.Clients();
            var guest = ByPhone(NewGuest(clients));
            // Only declared variables can be stored; fav_table is accepted and not_declared is
            // refused with "error".
            Assert.Equal("ok", Status(clients.Users.AddCustomVar(guest, "fav_table", "12")));
            Assert.Equal("error", Status(clients.Users.AddCustomVar(guest, "not_declared", "1")));
            Assert.Equal("12", clients.Users.GetCustomVars(guest, new List<string> { "fav_table" }).Data.Vars.Single().Value);
            Assert.Equal("ok", Status(clients.Users.DeleteCustomVar(guest, "fav_table")));
            // Reads through a separate clients object, so the check does not go through the first
            // one's calls.
            Assert.Empty(_server.Clients().Users.GetCustomVars(guest).Data.Vars);

            // A new guest starts at Base, and one 6000 purchase is expected to lift the second
            // guest to Gold.
            Assert.Equal("Base", clients.Users.GetUserAttributes(guest).Data.Result.LoyaltyStatus.Single().Value);
            var rich = ByPhone(NewGuest(clients));
            Buy(clients, rich, "A" + rich.Value, Cart(6000));
            Assert.Equal("Gold", clients.Users.GetUserAttributes(rich).Data.Result.LoyaltyStatus.Single().Value);
        }

        [Fact]
        public void L4_ListsMarketingActionsAndCountsTheirBalance()
        {
            var clients = _server.Clients();
            var guest = ByPhone(NewGuest(clients));
            // Passing null lists every marketing action; the two seeded aliases come back in this
            // order.
            Assert.Equal(new[] { "big_order", "huge_order" }, clients.Users.GetMarketingActions(null).Data.MarketingActionItems.Select(a => a.Alias));
            Assert.Equal(3m, clients.Users.GetUserActionsBalance(guest).Data.MarketingActionInfo.Single(a => a.Alias == "big_order").RemainingCount);
            // A 1200 purchase uses one big_order run (3 to 2), and huge_order is then expected at
            // 1 remaining.
            Buy(clients, guest, "B" + guest.Value, Cart(1200));
            var balance = _server.Clients().Users.GetUserActionsBalance(guest).Data.MarketingActionInfo;
            Assert.Equal((2m, 1m), (balance.Single(a => a.Alias == "big_order").RemainingCount, balance.Single(a => a.Alias == "huge_order").RemainingCount));
        }

        [Fact]
        public void L5_CalcAppliesPromocodeAndSpreadsTheWriteOffCappedByPoints()
        {
            var clients = _server.Clients();
            var guest = ByPhone(NewGuest(clients));
            // The first 1000 purchase leaves the guest 100 points to write off.
            Buy(clients, guest, "C" + guest.Value, Cart(1000)); // 100 points
            var calc = clients.Purchases.Calc(new Dictionary<CalcParam, object>
            {
                [CalcParam.Cart] = Cart(600, 400), [CalcParam.Promocodes] = new[] { "SALE10" }, [CalcParam.DiscountPointsWriteoff] = 1000
            }, guest).Data;

            Assert.Equal(ResponceStatus.Ok, calc.Status);
            Assert.Equal((450, 100), (calc.Cart.TotalDiscountPointsMax, calc.Cart.TotalDiscountPointsMaxForUser)); // half of 900; the guest has 100
            // Trace: SALE10 takes 10 % off, so 600 becomes 540 and 400 becomes 360, 900 in all.
            // The asked 1000 points are cut to the guest's 100 and spread by price share, 60 and
            // 40, giving 480 and 320. Accrual is 5 %, so 24 and 16 points, 40 in total.
            Assert.Equal(new[] { (480m, 60m, 24m), (320m, 40m, 16m) }, calc.Cart.Positions.Select(p => (p.NewPrice, p.DiscountPoints, p.Points)));
            Assert.Equal(40m, calc.Cart.TotalPoints);
            Assert.Contains(calc.MarketingActionsApplied, a => a.Name.Contains("SALE10"));
            Assert.Contains(calc.PossibleMarketingActions, a => a.Alias == "big_order"); // 900 is below 1000
        }

        [Fact]
        public void L6_SendsAPurchaseOnceAndDeletesIt()
        {
            var clients = _server.Clients();
            var phone = NewGuest(clients);
            string first = "P1-" + phone, second = "P2-" + phone;
            Buy(clients, ByPhone(phone), first, Cart(1000)); // 100 points
            // Trace: SALE10 brings 2000 to 1800, whose half (900) allows the 300 asked, but the
            // guest has only 100, so the price is 1700. Accrual is 85 (5 % of 1700) plus the 50
            // bonus, for a delta of -100 + 85 + 50 = 35.
            var purchase = Buy(clients, ByPhone(phone), second, Cart(2000), 300, "SALE10").Data;
            Assert.Equal(ResponceStatus.Ok, purchase.Status);
            Assert.Equal((35m, 1700m), (purchase.Purchase.PointsDelta, purchase.Purchase.Price)); // -100 written off, +85 +50 accrued
            Assert.Equal(135m, Points(clients, phone));
            // Sending the same order number again is refused as a duplicate, whatever the cart.
            Assert.Equal(ResponceStatusCode.PurchaseAlreadyExist, Buy(clients, ByPhone(phone), second, Cart(2000)).Data.StatusCode);
            // history: 1 asks for the purchase history, which lists both orders in the order they
            // were sent.
            Assert.Equal(new[] { first, second }, clients.Users.GetUserInfo(ByPhone(phone), history: 1).Data.History.Select(h => h.OrderNum));

            // Deleting the second order undoes both its write-off and its accrual, bringing the
            // balance from 135 back to 100; a second delete of the same order fails.
            var deleted = clients.Purchases.DeletePurchase(second).Data;
            Assert.Equal((ResponceStatus.Ok, second), (deleted.Status, deleted.OrderNum));
            Assert.Equal(100m, Points(clients, phone));
            Assert.Equal(ResponceStatus.Error, clients.Purchases.DeletePurchase(second).Data.Status);
        }

        [Fact]
        public void L6_ListsAndCreatesPurchaseAttributes()
        {
            var purchases = _server.Clients().Purchases;
            // The attribute alias is made unique per run because a repeated create is refused.
            var alias = "is_order_split_" + NewPhone();
            Assert.Contains(purchases.GetPurchaseAttribute().Data.Attributes, a => a.Alias == "payment_type");
            var created = purchases.CreatePurchaseAttribute(alias).Data;
            // A new attribute created with no type is expected to get the value type "str".
            Assert.Equal((ResponceStatus.Ok, alias, "str"), (created.Status, created.Alias, created.ValueType));
            Assert.Equal(ResponceStatus.Error, purchases.CreatePurchaseAttribute(alias).Data.Status);
            Assert.Contains(purchases.GetPurchaseAttribute().Data.Attributes, a => a.Alias == alias && a.Id == created.Id);
            // Local serialization check only, with no server call: a set CloseDateTime must be
            // written under its JSON name.
            Assert.Contains("\"close_date_time\"", JsonConvert.SerializeObject(new PurchaseAttributes { CloseDateTime = DateTime.Now })); // required with a completed purchase
        }

        [Fact]
        public void L7_SearchesPromocodesAndListsThemForTheGuest()
        {
            var clients = _server.Clients();
            var promocodes = clients.Promocodes;
            var guest = ByPhone(NewGuest(clients));
            // SALE10 is live for the guest, while SUMMER20 is found but expired and cannot be
            // applied.
            Assert.True(promocodes.SearchPromocode("SALE10", guest).Data.Promocodes.Single().CanBeApplied);
            var expired = promocodes.SearchPromocode("SUMMER20", guest).Data.Promocodes.Single();
            Assert.Equal((false, true), (expired.CanBeApplied, expired.IsExpired));
            // STAFF15 is looked up without a guest and is expected to be not applicable.
            Assert.False(promocodes.GetPromocodeInfo("STAFF15").Data.Promocodes.Single().CanBeApplied);
            Assert.Equal(ResponceStatus.Error, promocodes.SearchPromocode("NO-SUCH-CODE").Data.Status);

            // One purchase with SALE10 lets the guest's list show it with an applied count of 1. A
            // null filter lists all three codes for the guest, and a number narrows the list to
            // that code.
            Buy(clients, guest, "PR-" + guest.Value, Cart(500), 0, "SALE10");
            var list = promocodes.GetPromocodesForUser(guest, null).Data.Promocodes;
            Assert.Equal(3, list.Count);
            Assert.Equal(1, list.Single(p => p.Number == "SALE10").AppliedCount);
            Assert.Equal("SALE10", promocodes.GetPromocodesForUser(guest, "SALE10").Data.Promocodes.Single().Number);
        }

        [Fact]
        public void L8_KeepsBasketNomenclatureAndListsDepartments()
        {
            var clients = _server.Clients();
            var basket = clients.Basket;
            // Category and product ids are made unique per run because adding an existing category
            // is refused.
            string category = "cat-" + NewPhone(), sku = "latte-" + NewPhone();
            Assert.Equal("ok", Status(basket.AddCategory("Напитки", category)));
            Assert.Equal("error", Status(basket.AddCategory("Напитки", category)));
            // Editing or attaching to an unknown category id fails, while edits of existing ids
            // succeed and rename the entries.
            Assert.Equal("error", Status(basket.EditCategory("Нет такой", "cat-none")));
            Assert.Equal("ok", Status(basket.AddProduct("Латте", sku, category)));
            Assert.Equal("error", Status(basket.AddProduct("Раф", "raf-" + sku, "cat-none")));
            Assert.Equal("ok", Status(basket.EditProduct("Латте 0,4", sku, category)));
            Assert.Equal("ok", Status(basket.EditCategory("Кофе", category)));

            var cart = new Dictionary<int, Product> { [1] = new Product { Sku = sku, Price = 300, Quantity = 1 } };
            // A Calc with no guest resolves the sku against the basket nomenclature, so the
            // position shows the product and category names after both renames.
            var position = clients.Purchases.Calc(new Dictionary<CalcParam, object> { [CalcParam.Cart] = cart }).Data.Cart.Positions.Single();
            Assert.Equal(("Латте 0,4", "Кофе"), (position.Product.Name, position.Category.Name));

            // The server is expected to list exactly one department, whose id matches the fixture
            // config's StoreDepartmentId.
            Assert.Equal(_server.Config().StoreDepartmentId, basket.GetDepartments().Data.Departments.Single().Id);
        }

        [Fact]
        public void L9_SendsAnSmsCode()
        {
            var sms = _server.Clients().Sender.SendSmsCode(NewPhone()).Data;
            Assert.Equal(ResponceStatus.Ok, sms.Status);
            // The returned code must be exactly four digits.
            Assert.Matches("^[0-9]{4}$", sms.SmsCode);
        }
    }
}
