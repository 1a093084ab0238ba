/*
 * Exercises the services behind the check-in, loyalty, settings and order-send windows against the
 * shared SailPlay server. Guest seeds a SailPlay user with points and a tag, and Checkin performs
 * the window's lookup and adds the result to the order through IOrderUserService. Opened counts
 * the host messages logged when a window would open. Settings windows are resolved through Window
 * in a child Autofac lifetime scope and awaited until their load finishes, then their properties
 * and commands are checked. Config tests save SailPlayPluginConfig through
 * RemoteConfigurationService and check that the validators, the check-in worker and order sending
 * follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Workers;
using Plugin.App.Wpf.Validators;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;
using Xunit;
using static Program.Tests.SailPlayServerFixture;

namespace Program.Tests
{
    /// <summary>P4 and P15: the check-in, loyalty, SailPlay settings and order-send windows. No WPF here: the check-in and loyalty windows
    /// work through WPF's dispatcher, so the services they call are run; a settings window's view model is built as the dialog service's scope
    /// builds it (ViewService's named parameters, no window screen), its commands that need no WPF dispatcher are run, and for saving the
    /// settings the services it calls.</summary>
    [Collection(PluginCollection.Name)]
    public class WindowRulesTests
    {
        private readonly SailPlayServerFixture _sailPlay;

        public WindowRulesTests(SailPlayServerFixture sailPlay) => _sailPlay = sailPlay;

        /// <summary>
        /// Registers T in a child lifetime scope of the plug-in's container and resolves it there
        /// with the given parameters, plus an IScreen parameter set to null.
        /// </summary>
        private static T Window<T>(params Parameter[] parameters) =>
            (T)PluginContext.Container.BeginLifetimeScope(builder => builder.RegisterType(typeof(T)))
                .Resolve(typeof(T), parameters.Append(new TypedParameter(typeof(IScreen), null)));

        private static async Task<T> Settings<T>(PluginHost plugin) where T : IRoutableViewModel
        {
            // viewManager is matched by name to the view model's constructor parameter and
            // receives the host's view.
            var window = Window<T>(new NamedParameter("viewManager", plugin.Host.View));
            if (window is SailPlayConfiguratorViewModel settings)
                await settings.WhenAnyValue(x => x.RangeCountCharCardNumber).FirstAsync(range => range != null); // set by the load the window starts, after every value the tests read
            if (window is OrderSendParametersViewModel send)
                await send.WhenAnyValue(x => x.SourceForSendingList).FirstAsync(list => list != null); // the load's last value
            return window;
        }

        /// <summary>What the check-in window does with a guest SailPlay knows: finds him by phone (as typed) or card and adds him to the current order.</summary>
        private static void Checkin(PluginHost plugin, string phone, string card = null)
        {
            var order = plugin.Host.CurrentOrder;
            var users = plugin.Resolve<ISailPlayUserService>();
            // A phone is normalized before the lookup, so a typed form such as "+7 (900) 1000001"
            // finds the user stored as 79001000001; a card is looked up as given.
            var guest = card == null ? users.GetUserDataByPhone(phone.NormalizePhoneNumber(), 10, 0, order, true) : users.GetUserData(card, 10, 0);
            Assert.Equal(ResponceStatus.Ok, guest.Status);
            // The check-in type follows the identifier that was used, and the result is only
            // checked for not null.
            Assert.NotNull(plugin.Resolve<IOrderUserService>().AddUserWithResult(order, guest, card == null ? CheckInType.Phone : CheckInType.Card, plugin.Host.Plugins[0].Operations, true));
        }

        /// <summary>
        /// Matches the view model's type name inside the logged open message, e.g.
        /// GuestCheckinViewModel.
        /// </summary>
        private static int Opened<T>(PluginHost plugin) => plugin.Host.Messages.Count(m => m.Contains($"Окно {typeof(T).Name} открыто"));

        /// <summary>
        /// Reads the order again by id from the host's operations, so it sees changes made after
        /// the caller got its order object; it defaults to the current order.
        /// </summary>
        private static bool HasGuest(PluginHost plugin, Guid? order = null) =>
            plugin.Resolve<IOrderUserService>().OrderHasClient(plugin.Host.Operations.GetOrderById(order ?? plugin.Host.CurrentOrder.Id));

        /// <summary>A SailPlay guest with 100 points (a 1000 purchase), tagged VIP; his card is his phone without the leading 7.</summary>
        private string Guest(bool withCard = false)
        {
            var clients = _sailPlay.Clients();
            var phone = NewPhone();
            var ids = new Dictionary<UserIdParam, object> { [UserIdParam.UserPhone] = phone };
            // The card is the phone without its first digit: 79001000001 gives 9001000001.
            if (withCard) ids[UserIdParam.OriginUserId] = phone.Substring(1);
            clients.Users.CreateUser(ids);
            clients.Users.AddUserTags(ByPhone(phone), null, new List<string> { "VIP" });
            // The order number includes the phone, so each seeded purchase has its own.
            clients.Purchases.CreatePurchase(new Dictionary<CreatePurchaseParam, object>
            {
                [CreatePurchaseParam.OrderNum] = "seed " + phone,
                [CreatePurchaseParam.Cart] = new Dictionary<int, Product> { [1] = new Product { Sku = "seed", Price = 1000, Quantity = 1 } }
            }, ByPhone(phone));
            return phone;
        }

        /// <summary>
        /// Builds a new client set on each call, with its own cache, so the answer comes from the
        /// server and not from an earlier cached lookup.
        /// </summary>
        private UserData SailPlayUser(string phone) => _sailPlay.Clients().Users.GetUserInfo(ByPhone(phone)).Data;

        [Fact]
        public void P4_SailPlayButtonOpensCheckinAndOnceTheGuestIsInTheOrderLoyalty()
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            var phone = Guest();
            // A delivery order for the same phone is created before the hall order that becomes
            // current.
            host.CreateDeliveryOrder(phone); // iiko knows him as "Guest"
            host.CreateOrder();
            host.PressButton("SailPlay");
            Assert.Equal(1, Opened<GuestCheckinViewModel>(plugin));

            // The phone is passed as typed, e.g. 79001000001 becomes "+7 (900) 1000001", so this
            // also covers normalization.
            Checkin(plugin, "+7 (" + phone.Substring(1, 3) + ") " + phone.Substring(4));

            Assert.Equal(phone, plugin.Resolve<IOrderUserService>().GetUserData(host.CurrentOrder).Phone);
            Assert.Equal("Guest", plugin.Resolve<IOrderUserService>().GetOrderClient(host.CurrentOrder).Name); // SailPlay has no name for him
            // The same button now opens the loyalty window, because the order has a guest.
            host.PressButton("SailPlay");
            Assert.Equal(1, Opened<LoyaltyViewModel>(plugin));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void P4_CheckinFindsTheGuestByPhoneOrCardAndAddsHimToTheOrder(bool byCard)
        {
            using var plugin = new PluginHost(_sailPlay);
            plugin.Host.CreateOrder();
            var guest = Guest(withCard: true);

            // By card, the phone is null and the card is the phone without its 7; either way the
            // same user with his 100 points is found.
            Checkin(plugin, byCard ? null : guest, byCard ? guest.Substring(1) : null);

            var user = plugin.Resolve<IOrderUserService>().GetUserData(plugin.Host.CurrentOrder);
            Assert.Equal((guest, guest.Substring(1), 100m), (user.Phone, user.OriginUserId, user.Points.Confirmed));
        }

        [Fact]
        public void P4_CheckinRegistersAnUnknownPhoneOrANewCardWithItsPhone()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = plugin.Host.CreateOrder();
            var users = plugin.Resolve<ISailPlayUserService>();
            string phone = NewPhone(), cardPhone = NewPhone(), card = cardPhone.Substring(1);

            // The phone is new, so the lookup finds no user before CreateGuest registers one.
            Assert.Equal(ResponceStatusCode.ClientNotFound, users.GetUserDataByPhone(phone, 10, 0, order, true).StatusCode);
            Assert.Equal(ResponceStatus.Ok, users.CreateGuest(phone, RegistrationType.Handle).Status);
            Assert.Equal(ResponceStatus.Ok, SailPlayUser(phone).Status);

            Assert.Equal(ResponceStatusCode.ClientNotFound, users.GetUserData(card, 10, 0).StatusCode);
            // CreateNewCard registers the card together with its own fresh phone; the checked-in
            // guest then has that phone and no points.
            Assert.Equal(ResponceStatus.Ok, users.CreateNewCard(cardPhone, card, RegistrationType.Handle).Status);
            Checkin(plugin, null, card);
            var user = plugin.Resolve<IOrderUserService>().GetUserData(plugin.Host.CurrentOrder);
            Assert.Equal((cardPhone, card, 0m), (user.Phone, user.OriginUserId, user.Points.Confirmed));
        }

        [Theory]
        [InlineData("+7 (900) 123-45-67", true)] // as typed: normalized first
        [InlineData("7900123", false)]
        public void P4_CheckinTakesOnlyAWholePhone(string phone, bool valid)
        {
            using var plugin = new PluginHost(_sailPlay);

            // 7900123 has only 7 digits after normalizing and is refused.
            Assert.Equal(valid, plugin.Resolve<IValidateService>().Phone(phone.NormalizePhoneNumber()));
        }

        [Fact]
        public void P4_OfflineCheckinAddsTheGuestByPhoneInIikoOnly()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = plugin.Host.CreateOrder();
            // Offline mode is set before the guest is added, so the guest goes to iiko only.
            order.SetOfflineMode(plugin.Resolve<IExternalDataService>(), null);
            var phone = NewPhone();

            Assert.NotNull(plugin.Resolve<IOrderUserService>().AddIikoUserByPhoneWithResult(order, phone, plugin.Host.Plugins[0].Operations, true));

            // The client's phone is normalized before it is compared with the plain NewPhone
            // value.
            Assert.Equal(phone, plugin.Resolve<IOrderUserService>().GetOrderClient(plugin.Host.CurrentOrder).Phones.Single().Value.NormalizePhoneNumber());
            // SailPlay never receives this guest.
            Assert.Equal(ResponceStatusCode.ClientNotFound, SailPlayUser(phone).StatusCode);
            // The loyalty window still opens for a guest known to iiko only.
            plugin.Host.PressButton("SailPlay");
            Assert.Equal(1, Opened<LoyaltyViewModel>(plugin));
        }

        [Fact]
        public void P4_QrScannedInTheCheckinWindowChecksTheGuestIn()
        {
            using var plugin = new PluginHost(_sailPlay);
            var order = plugin.Host.CreateOrder();
            var code = "oneprice:{\"gst\":{\"p_n\":\"" + Guest() + "\"}}";
            var validate = plugin.Resolve<IValidateService>();
            var quickCheckin = plugin.Resolve<IQuickCheckinService>();

            Assert.True(validate.QuickCheckin(code));
            Assert.False(validate.QuickCheckin("1234567890")); // a card
            // ConvertFromBarcode parses the code, and TryHandleAndNavigate checks the guest in and
            // leads to the loyalty window, as the asserts below show.
            Assert.True(quickCheckin.TryHandleAndNavigate(quickCheckin.ConvertFromBarcode(code), order, plugin.Host.View, plugin.Host.Plugins[0].Operations));

            Assert.True(HasGuest(plugin));
            Assert.Equal(1, Opened<LoyaltyViewModel>(plugin));
        }

        [Fact]
        public void P4_LoyaltyShowsTheBalanceAndWritesOffAtMostHalfTheCart()
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            host.CreateOrder();
            host.AddProduct("1"); // 180
            Checkin(plugin, Guest());
            var loyalty = plugin.Resolve<ILoyaltySailPlayService>();

            Assert.Equal(100, plugin.Resolve<IOrderUserService>().GetUserData(host.CurrentOrder).Points.Confirmed);
            // The cap is half the cart, 180 / 2 = 90, which is below the 100-point balance.
            Assert.Equal(90, loyalty.GetPointsMax(host.CurrentOrder));
            host.AddProduct("11", 4); // 1180: the balance caps it
            // Half of 1180 is 590, which exceeds the 100 points.
            Assert.Equal(100, loyalty.GetPointsMax(host.CurrentOrder));
            // Provisional points are kept per order, and ClearProvisionalPoints sets them back to
            // 0.
            loyalty.AddProvisionalPoints(100, host.CurrentOrder);
            Assert.Equal(100, loyalty.GetProvisionalPoints(host.CurrentOrder));
            loyalty.ClearProvisionalPoints(host.CurrentOrder);
            Assert.Equal(0, loyalty.GetProvisionalPoints(host.CurrentOrder));
        }

        [Theory]
        [InlineData("sale10", PromocodeStatus.Ok)]
        [InlineData("STAFF15", PromocodeStatus.NotAvailable)]
        [InlineData("SUMMER20", PromocodeStatus.NotAvailable)] // expired
        [InlineData("NOPE", PromocodeStatus.NotFound)]
        public void P4_LoyaltyPromocodeIsCheckedForTheGuestAndAddedUpperCase(string promocode, PromocodeStatus status)
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            host.CreateOrder();
            host.AddProduct("11", 4);
            var phone = Guest();
            Checkin(plugin, phone);
            var promocodes = plugin.Resolve<IOrderPromocodeService>();

            // The check runs for the checked-in guest's phone, given with a leading +; only an Ok
            // code goes on to be added.
            Assert.Equal(status, promocodes.CheckPromocode(promocode, "+" + phone));
            if (status != PromocodeStatus.Ok)
                return;
            promocodes.AddPromocode(host.CurrentOrder, promocode);
            // Added in lower case, the promocode is stored and reported upper-cased.
            Assert.Equal(new[] { "SALE10" }, promocodes.GetPromocodes(host.CurrentOrder));
            Assert.Equal("SALE10", promocodes.GetLastPromocode(host.CurrentOrder));
            // The applied action's name shows that the promocode reached SailPlay's calculation
            // for this order.
            Assert.Contains("Промокод SALE10: скидка 10%", plugin.Resolve<ILoyaltySailPlayService>().GetCalc(host.CurrentOrder).MarketingActionsApplied.Select(a => a.Name));
        }

        [Fact]
        public void P4_LoyaltyShowsTheGuestsTagsAttributesAndMarketingActions()
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            host.CreateOrder();
            host.AddProduct("11", 4); // 1000
            // The phone with a leading + is used for the check-in and for the tag and attribute
            // lookups alike.
            var phone = "+" + Guest();
            Checkin(plugin, phone);
            var users = plugin.Resolve<ISailPlayUserService>();

            Assert.Equal(new[] { ("VIP", TagCategoryName.Visible) }, users.GetTagsByPhone(phone).Select(t => (t.TagValue, t.TagCategory)));
            Assert.Equal("Base", users.GetClientAttributes(phone).LoyaltyStatus.Single().Value);
            var calc = plugin.Resolve<ILoyaltySailPlayService>().GetCalc(host.CurrentOrder);
            // A 1000 cart meets the 1000 action; the 5000 one is listed only as possible.
            Assert.Equal(new[] { "Бонус за заказ от 1000" }, calc.MarketingActionsApplied.Select(a => a.Name));
            Assert.Equal(new[] { "Бонус за заказ от 5000" }, calc.PossibleMarketingActions.Select(a => a.Name));
        }

        [Fact]
        public async Task P15_SettingsButtonOpensTheSettingsLoadedFromTheConfigAndTheirOrderSendParameters()
        {
            // Config JSON with a card range, two tags and one order-send source, which the
            // settings window must show.
            using var plugin = new PluginHost(_sailPlay, "{\"RangeCountCharCardNumber\": \"8-12\", \"TagList\": [\"VIP\", \"Веган\"], \"OrderHandlingRule\": {\"SourcesForSendig\": [\"Yandex\"]}}");
            plugin.Host.PressButton("Настройки SailPlay");
            Assert.Equal(1, Opened<SailPlayConfiguratorViewModel>(plugin));

            var settings = await Settings<SailPlayConfiguratorViewModel>(plugin);
            var account = _sailPlay.Config();
            // TagsList joins the config's tags with commas.
            Assert.Equal((account.Server, account.StoreDepartmentId, account.StoreDepartmentKey, account.PinCode, "8-12", "VIP,Веган"),
                (settings.Server, settings.StoreDepartmentId, settings.StoreDepartmentKey, settings.PinCode, settings.RangeCountCharCardNumber, settings.TagsList));

            await settings.OpenOrderHandlingSettingsCommand.Execute();
            Assert.Equal(1, Opened<OrderSendParametersViewModel>(plugin));
            var send = await Settings<OrderSendParametersViewModel>(plugin);
            // None of these flags is set in the config, and only hall orders come out on.
            Assert.Equal((true, false, false), (send.SendHallOrders, send.SendDeliveryOrders, send.SendDeliveryOrdersWithoutSource));
            foreach (var source in new[] { "Delivery Club", "Yandex" })
            {
                send.SourceForSending = source;
                await send.AddSourceCommand.Execute();
            }

            // Adding Yandex a second time does not duplicate it, so the config's Yandex stays
            // first and Delivery Club follows.
            Assert.Equal(new[] { "Yandex", "Delivery Club" }, send.SourceForSendingList);
            Assert.False(await send.AddSourceCommand.CanExecute.FirstAsync()); // the input is cleared
        }

        [Fact]
        public void P15_SavedSettingsReachTheServicesThroughTheConfiguration()
        {
            using var plugin = new PluginHost(_sailPlay);
            var host = plugin.Host;
            var config = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            // The worker is stopped so that the test drives it by calling Elapsed itself.
            var worker = plugin.Resolve<CheckInWorker>();
            var validate = plugin.Resolve<IValidateService>();
            worker.Stop();
            var order = host.CreateOrder();
            host.Back();
            // Stores the guest's phone as the order's scanned check-in value, authenticated with a
            // pin, for the worker to pick up.
            host.Operations.AddOrderExternalData("lorneno.iikowaiter.checkinscannedvalue", Guest(), true, order, host.Operations.AuthenticateByPin("2222"));

            // what the settings window saves once an administrator's pin is given
            Assert.True(validate.Card("123456789"));
            var settings = config.Load();
            settings.PluginDisabled = true;
            settings.RangeCountCharCardNumber = "6-8";
            config.Save(settings);
            worker.Elapsed(); // the check-in worker follows Changed
            // While the plug-in is disabled, the worker adds no guest from the stored value.
            Assert.False(HasGuest(plugin, order.Id));
            // Under the range 6-8, the same 9-digit card is too long.
            Assert.False(validate.Card("123456789"));

            settings.PluginDisabled = false;
            config.Save(settings);
            worker.Elapsed();
            // Re-enabled, the next Elapsed checks the guest in from the same value.
            Assert.True(HasGuest(plugin, order.Id));
        }

        /// <summary>
        /// 8-12 takes the dash branch of the pattern; 8 - 12 fails on its spaces, and x10 and 8-x
        /// fail on their letters.
        /// </summary>
        [Theory]
        [InlineData("10", true)]
        [InlineData("8-12", true)]
        [InlineData("8-x", false)]
        [InlineData("", false)]
        [InlineData("8 - 12", false)]
        [InlineData("x10", false)]
        public void P15_SettingsTakeACardLengthRangeOnlyAsDigitsOrDigitsDashDigits(string range, bool valid)
        {
            // the pattern SailPlayConfiguratorViewModel.SaveConfig checks before it asks for an administrator's pin
            Assert.Equal(valid, new RangeCountCharValidator("^[\\d]*$|^[\\d]*-[\\d]*$").Validate(range).IsValid);
        }

        [Theory]
        [InlineData("10", "1234567890", true)] // one number: the longest card
        [InlineData("10", "12345678901", false)]
        [InlineData("8-12", "1234567", false)]
        [InlineData("8-12", "123456789012", true)]
        public void P4_CheckinCardLengthFollowsTheSettingsRange(string range, string card, bool valid)
        {
            // A directory of its own keeps this config apart from the host's, and it is deleted
            // afterwards.
            var path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var config = new RemoteConfigurationService<SailPlayPluginConfig>(path, new LoggerConfiguration().CreateLogger());
            config.Save(new SailPlayPluginConfig { RangeCountCharCardNumber = range });
            try
            {
                // ValidateService reads the range from the saved config: 10 allows cards up to 10
                // characters, and 8-12 allows 8 to 12.
                Assert.Equal(valid, new ValidateService(config).Card(card));
            }
            finally
            {
                Directory.Delete(path, true);
            }
        }

        [Theory]
        [InlineData(true, null, false)] // a hall order: hall orders are not sent
        [InlineData(false, "yandex", true)] // a listed source, any case
        [InlineData(false, "Delivery Club", false)]
        [InlineData(false, "", false)] // no source
        [InlineData(true, "", true)]
        public void P15_OrderSendParametersDecideWhichOrdersAreSent(bool withoutSource, string source, bool sent)
        {
            using var plugin = new PluginHost(_sailPlay);
            var config = new SailPlayPluginConfig { OrderHandlingRule = { SendingHallOrders = false, SendingDeliveryOrders = true, SendingDeliveryWithoutSource = withoutSource, SourcesForSendig = { "Yandex" } } };
            // A null source makes a hall order; any other value makes a delivery order for a new
            // phone with that source.
            var order = source == null ? plugin.Host.CreateOrder() : plugin.Host.CreateDeliveryOrder(NewPhone(), source);

            // Only delivery orders are sent under this config. yandex matches the listed Yandex in
            // any case, Delivery Club is not listed, and an empty source is sent only with
            // SendingDeliveryWithoutSource.
            Assert.Equal(sent, order.IsUseOrder(config));
        }
    }
}
