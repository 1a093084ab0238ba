/*
 * Wraps the SailPlay user client for guests identified by phone or by card. It covers creation,
 * lookup, profile updates, check-in marks, tags, attributes, favourite and bonus dishes, marketing
 * actions, and order and points history. Each public phone or card variant builds an identifier
 * pair with Phone or Card and delegates to a private method taking that pair. Most calls pass
 * their response through GetOk, which logs a warning and yields null unless SailPlay reports Ok,
 * so callers get null or empty arrays rather than exceptions. When phone and card are both known,
 * the phone identifies the guest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    using UserId = KeyValuePair<UserIdParam, object>;

    /// <summary>
    /// Сервис работы с гостями SailPlay
    /// </summary>
    public sealed class SailPlayUserService : ISailPlayUserService
    {
        /// <summary>
        /// Кастомная переменная гостя: где он идентифицирован (пока заказ с ним не отправлен)
        /// </summary>
        private const string CheckInVarName = "checkin_source";

        /// <summary>
        /// How long a loaded tag category list stays in the app cache.
        /// </summary>
        private static readonly TimeSpan TagsCacheTime = TimeSpan.FromHours(1);

        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly IUserClient _userClient;
        private readonly IExternalDataService _externalDataService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILifetimeScope _scope;

        /// <summary>
        /// Resolved from the scope on each access rather than in the constructor.
        /// </summary>
        private IOrderUserService OrderUserService => _scope.Resolve<IOrderUserService>();

        public SailPlayUserService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _userClient = lifetimeScope.Resolve<IUserClient>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;
        }

        public UserData CreateGuest(string phone, RegistrationType registrationType)
        {
            return CreateGuest(new Dictionary<UserIdParam, object> { { UserIdParam.UserPhone, phone } }, registrationType);
        }

        public UserData CreateNewCard(string phone, string newCard, RegistrationType registrationType)
        {
            // First tries one guest with both phone and card. If that succeeds, or there is no
            // phone, its result (possibly null) is returned. Otherwise a card-only guest is
            // created, and if that also fails, null is returned. Only when the card-only guest was
            // created does the code go on to merge it into the guest holding the phone.
            var user = CreateGuest(new Dictionary<UserIdParam, object> { { UserIdParam.UserPhone, phone }, { UserIdParam.OriginUserId, newCard } }, registrationType);

            if (user != null || string.IsNullOrWhiteSpace(phone)
                || CreateGuest(new Dictionary<UserIdParam, object> { { UserIdParam.OriginUserId, newCard } }, registrationType) == null)
            {
                return user;
            }

            // Телефон уже занят гостем: карта заведена отдельным гостем и объединяется с ним
            var merged = GetOk(_userClient.MergeUsers(new KeyValuePair<FromUserParam, object>(FromUserParam.FromOid, newCard),
                new KeyValuePair<ToUserParam, object>(ToUserParam.ToPhone, phone)), "объединение с картой", Phone(phone));

            // On a failed merge this returns null even though the card-only guest now exists. On
            // success, the merged guest is read back by phone.
            return merged == null ? null : GetUserDataByPhone(phone);
        }

        /// <summary>
        /// Data is null when SailPlay gave no usable answer; GetUserInfo has already logged it.
        /// </summary>
        public UserData GetUserData(string card, int timeout = 10, int history = 0) => GetUserInfo(Card(card), timeout, history).Data;

        public UserData GetUserDataByPhone(string phone, int timeout = 10, int history = 0, IOrder order = null, bool canUpdateOfflineMode = false)
        {
            var response = GetUserInfo(Phone(phone), timeout, history);

            // Offline mode of the order is updated only when both an order and permission are
            // given, and it receives the whole response, not just the data.
            if (order != null && canUpdateOfflineMode)
            {
                order.ChangeOfflineMode(_externalDataService, response, _logger);
            }

            return response.Data;
        }

        public UserData UpdateUserData(string card, string newBirthDate = null, string newLastName = null, string newFirstName = null,
            string newMiddleName = null, Gender? newGender = null)
            => UpdateUser(Card(card), newBirthDate, newLastName, newFirstName, newMiddleName, newGender);

        public UserData UpdateUserDataByPhone(string phone, string newBirthDate = null, string newLastName = null, string newFirstName = null,
            string newMiddleName = null, Gender? newGender = null)
            => UpdateUser(Phone(phone), newBirthDate, newLastName, newFirstName, newMiddleName, newGender);

        public bool EnsureGuestCreated(IOrder order, RegistrationType registrationType, IOperationService operationService = null)
        {
            try
            {
                // The main phone is preferred, then the first listed phone.
                var client = OrderUserService.GetOrderClient(order, operationService);
                var phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? client?.Phones?.FirstOrDefault()?.Value;
                var card = client?.CardNumber;

                // A client with neither phone nor card has nothing to create, which counts as
                // success.
                if (!TryGetUserId(phone, card, out var userId))
                {
                    return true;
                }

                var user = GetUserInfo(userId).Data;

                // Creation is attempted only for a non-Ok answer with the ClientNotFound code. A
                // found guest returns true, while no answer or any other error returns false.
                if (user == null || user.Status == ResponceStatus.Ok || user.StatusCode != ResponceStatusCode.ClientNotFound)
                {
                    return user?.Status == ResponceStatus.Ok;
                }

                _logger.Information("Гость {Key} {Value} офлайн-заказа {Num}:{Id} не найден в SailPlay и будет создан", userId.Key, userId.Value, order.Number, order.Id);

                // Both identifiers are sent when present. At least one is, since TryGetUserId
                // succeeded, which CreateGuest relies on when it takes the first entry.
                var ids = new Dictionary<UserIdParam, object>();
                if (!string.IsNullOrWhiteSpace(phone)) ids.Add(UserIdParam.UserPhone, phone);
                if (!string.IsNullOrWhiteSpace(card)) ids.Add(UserIdParam.OriginUserId, card);

                return CreateGuest(ids, registrationType) != null;
            }
            catch (Exception e)
            {
                // Any failure while resolving the client or calling SailPlay is logged, and false
                // is returned.
                _logger.Error(e, "Не удалось убедиться, что гость заказа {Num}:{Id} создан в SailPlay: {ErMsg}", order?.Number, order?.Id, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The start variants set the check-in variable on the guest and the cancel variants delete
        /// it.
        /// </summary>
        public void StartCheckInByPhone(string phone) => CheckIn(Phone(phone), true);

        public void StartCheckInByCard(string card) => CheckIn(Card(card), true);

        public void CancelCheckInByPhone(string phone) => CheckIn(Phone(phone), false);

        public void CancelCheckInByCard(string card) => CheckIn(Card(card), false);

        public List<TagModel> GetTags(string card, List<TagModel> tags = null) => GetTags(Card(card), tags);

        public List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null) => GetTags(Phone(phone), tags);

        public List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool refreshCache = false)
        {
            // Tags from the local configuration come from the remote config list, trimmed and
            // without blanks. They are built on every call and never cached.
            if (categoryName == TagCategoryName.FromLocalConfig)
            {
                return (_configurationService.Get().TagList ?? new List<string>()).Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Select(tag => new TagModel { TagValue = tag.Trim(), TagCategory = categoryName }).ToList();
            }

            var key = $"{nameof(SailPlayUserService)} {nameof(GetCategoryTags)} {categoryName}";
            // При ошибке обновления остаётся прежний список
            var fresh = refreshCache ? LoadCategoryTags(categoryName) : null;

            if (fresh != null)
            {
                _appCache.Add(key, fresh, TagsCacheTime);
                return fresh;
            }

            // A failed load is stored with zero lifetime, so null is not kept. A successful one is
            // kept for an hour.
            return _appCache.GetOrAdd(key, entry =>
            {
                var tags = LoadCategoryTags(categoryName);
                entry.AbsoluteExpiration = DateTimeOffset.Now.Add(tags == null ? TimeSpan.Zero : TagsCacheTime);
                return tags;
            });
        }

        public bool TryAddTagsToUser(List<string> tagsToAdd, string phone = null, string card = null)
        {
            // False for an empty tag list or a guest without identifiers. Otherwise true only when
            // SailPlay answers with Ok status.
            return tagsToAdd?.Any() == true && TryGetUserId(phone, card, out var userId)
                   && GetOk(_userClient.AddUserTags(userId, null, tagsToAdd), "добавление тегов", userId) != null;
        }

        public bool TryRemoveTagsFromUser(List<string> tagsToRemove, string phone = null, string card = null)
        {
            if (tagsToRemove?.Any() != true || !TryGetUserId(phone, card, out var userId))
            {
                return false;
            }

            var response = _userClient.RemoveUserTags(userId, tagsToRemove);

            // A typed response is judged by its SailPlay status. Any other response counts as done
            // when the HTTP call succeeded.
            return response is RestResponse<UserTags> tags ? GetOk(tags, "удаление тегов", userId) != null : response?.IsSuccessful == true;
        }

        public UserAttributesResult GetClientAttributes(string phone) => GetAttributes(Phone(phone));

        public CustomVarsResponse GetClientCustomVariables(string phone) => GetOk(_userClient.GetCustomVars(Phone(phone)), "получение переменных", Phone(phone));

        public string[] GetFavoriteProducts(string card) => GetSkus(Card(card), result => result.FavouriteDish);

        public string[] GetFavoriteProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.FavouriteDish);

        public string[] GetBonusProducts(string card) => GetSkus(Card(card), result => result.BonusDish);

        public string[] GetBonusProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.BonusDish);

        public string[] GetRecommendationProducts(string card) => GetSkus(Card(card), result => result.RecommendedDish);

        public string[] GetRecommendationProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.RecommendedDish);

        public ActionsBalance GetActionsBalance(string card) => GetActionsBalance(Card(card));

        public ActionsBalance GetActionsBalanceByPhone(string phone) => GetActionsBalance(Phone(phone));

        public MarketingAction[] GetPersonalActions(UserData user)
        {
            // Uses the guest's phone, or else OriginUserId. With neither, the result is an empty
            // array and no request is made.
            return TryGetUserId(user?.Phone, user?.OriginUserId, out var userId) ? GetPersonalActions(userId) : Array.Empty<MarketingAction>();
        }

        public MarketingAction[] GetPersonalActions(string card) => GetPersonalActions(Card(card));

        public MarketingAction[] GetPersonalActionsByPhone(string phone) => GetPersonalActions(Phone(phone));

        public UserPrivilegeItem[] GetUserPrivileges(string card) => GetUserPrivileges(Card(card));

        public UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone) => GetUserPrivileges(Phone(phone));

        public OrderHistoryRow[] GetOrdersHistory(string card) => GetOrdersHistory(GetUserWithHistory(Card(card)));

        public OrderHistoryRow[] GetOrdersHistoryByPhone(string phone) => GetOrdersHistory(GetUserWithHistory(Phone(phone)));

        public OrderHistoryRow[] GetOrdersHistory(UserData user)
        {
            // Rows without an order number are dropped. Rows are taken newest first and grouped by
            // number, so several history rows of one order become one row with the newest date.
            // The price is the largest of them in "0.##" format, so 1250.5 gives "1250.5" and 1200
            // gives "1200", using the current culture's separator. Ids are 1-based in that
            // newest-first order.
            return WithHistory(user)?.History?
                .Where(row => !string.IsNullOrWhiteSpace(row.OrderNum))
                .OrderByDescending(row => row.ActionDate)
                .GroupBy(row => row.OrderNum)
                .Select((rows, index) => new OrderHistoryRow
                {
                    Id = index + 1,
                    DateTime = rows.First().ActionDate,
                    OrderNum = OrderNumSailPlayHelper.PrettifyOrderNum(rows.Key, _logger),
                    OrderPrice = rows.Max(row => row.Price).ToString("0.##")
                })
                .ToArray() ?? Array.Empty<OrderHistoryRow>();
        }

        public PointsHistoryRow[] GetPointsHistory(string card) => GetPointsHistory(GetUserWithHistory(Card(card)));

        public PointsHistoryRow[] GetPointsHistoryByPhone(string phone) => GetPointsHistory(GetUserWithHistory(Phone(phone)));

        public PointsHistoryRow[] GetPointsHistory(UserData user)
        {
            // History is loaded when the passed user has none. The running balance starts from the
            // current confirmed points.
            user = WithHistory(user);
            var rows = new List<PointsHistoryRow>();
            // Баланс восстанавливается от текущего назад по подтверждённым операциям
            var balance = (int)(user?.Points?.Confirmed ?? 0);

            // Walks from newest to oldest. Each row shows the balance after that row, and then the
            // row's effect is undone for the next, older row.
            foreach (var row in user?.History?.OrderByDescending(item => item.ActionDate) ?? Enumerable.Empty<HistoryRow>())
            {
                // The row's net change is what was earned minus what was debited. For example, 30
                // earned and 100 debited gives -70.
                var delta = row.PointsDelta - row.DebitedPointsDelta;
                rows.Add(new PointsHistoryRow
                {
                    Id = rows.Count + 1,
                    DateTime = row.ActionDate.LocalDateTime,
                    Name = row.Name,
                    Action = row.Action,
                    OrderNum = string.IsNullOrWhiteSpace(row.OrderNum) ? null : OrderNumSailPlayHelper.PrettifyOrderNum(row.OrderNum, _logger),
                    DeltaPoints = delta,
                    Title = string.IsNullOrWhiteSpace(row.Name) ? row.Action : row.Name,
                    Description = row.IsCompleted ? "Подтверждено" : "Не подтверждено",
                    CurrentPointBalance = balance
                });
                // Only confirmed rows are part of the confirmed balance. For example, 500
                // confirmed with a newest confirmed +100 row shows 500 on that row and 400 on the
                // next. An unconfirmed row leaves the balance as it is.
                balance -= row.IsCompleted ? delta : 0;
            }

            return rows.ToArray();
        }

        /// <summary>
        /// The first enumerated identifier is used for logging, for the registration tag and for
        /// reading the guest back. Callers put at least one entry in ids.
        /// </summary>
        private UserData CreateGuest(Dictionary<UserIdParam, object> ids, RegistrationType registrationType)
        {
            var userId = ids.First();

            if (GetOk(_userClient.CreateUser(ids), "создание гостя", userId) is not { } created)
            {
                return null;
            }

            _logger.Information("В SailPlay создан гость {@Ids}, регистрация: {Type}", ids, registrationType);
            // The tag records how the guest was registered. Whether tagging succeeds does not
            // change the result.
            _userClient.AddUserTags(userId, null, new List<string> { registrationType == RegistrationType.Auto ? "Автоматическая регистрация на кассе" : "Регистрация кассиром" });
            var user = GetUserInfo(userId).Data;

            // Returns the freshly read profile when it is Ok, otherwise the data from the creation
            // response.
            return user?.Status == ResponceStatus.Ok ? user : created;
        }

        private UserData UpdateUser(UserId userId, string birthDate, string lastName, string firstName, string middleName, Gender? gender)
        {
            // All five fields are sent on every call, with null for those not given.
            var response = _userClient.UpdateUser(userId, new Dictionary<UpdateUserParam, object>
            {
                { UpdateUserParam.BirthDate, birthDate },
                { UpdateUserParam.LastName, lastName },
                { UpdateUserParam.FirstName, firstName },
                { UpdateUserParam.MiddleName, middleName },
                { UpdateUserParam.Sex, gender }
            });
            // GetOk is called here only for its logging. The data is returned even when its status
            // is not Ok, so callers must check Status.
            GetOk(response, "обновление гостя", userId);

            return response?.Data;
        }

        private void CheckIn(UserId userId, bool start)
        {
            // Non-string or blank identifiers are ignored, so nothing is sent for a missing phone
            // or card.
            if (string.IsNullOrWhiteSpace(userId.Value as string))
            {
                return;
            }

            // Starting writes "iikoFront" with the local time into the variable, and cancelling
            // deletes it. The result is only logged.
            var response = start
                ? _userClient.AddCustomVar(userId, CheckInVarName, $"iikoFront {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                : _userClient.DeleteCustomVar(userId, CheckInVarName);
            _logger.Information("{Action} чекина гостя {Key} {Value} в SailPlay: {Result}", start ? "Отметка" : "Отмена",
                userId.Key, userId.Value, response?.IsSuccessful == true ? "выполнена" : response?.ErrorMessage);
        }

        private List<TagModel> GetTags(UserId userId, List<TagModel> tags)
        {
            // When a tag list is given, its values are passed to the client as the tags to ask
            // about. Null is returned when SailPlay does not answer with Ok.
            var userTags = GetOk(_userClient.GetUserTags(userId, tags?.Select(tag => tag.TagValue).ToList()), "получение тегов", userId);

            if (userTags == null)
            {
                return null;
            }

            // Without a given list, the known tags are gathered from the Visible, Manual and
            // local-configuration categories through the category cache.
            var knownTags = tags ?? new[] { TagCategoryName.Visible, TagCategoryName.Manual, TagCategoryName.FromLocalConfig }
                .SelectMany(category => GetCategoryTags(category) ?? new List<TagModel>()).ToList();

            // Each guest tag is matched by value to a known tag. An unmatched tag becomes an
            // Unknown-category tag only when no list was given; with a list, it is dropped.
            // Duplicates by value are removed.
            return (userTags.Events ?? Enumerable.Empty<UserTag>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => knownTags.FirstOrDefault(tag => tag.TagValue == item.Name)
                                ?? (tags == null ? new TagModel { TagValue = item.Name, TagCategory = TagCategoryName.Unknown } : null))
                .Where(tag => tag != null)
                .Distinct(new TagModelValueComparer())
                .ToList();
        }

        /// <summary>
        /// Теги категории SailPlay с именем <paramref name="categoryName"/>; null, если SailPlay не ответил
        /// </summary>
        private List<TagModel> LoadCategoryTags(TagCategoryName categoryName)
        {
            // The category is found by its trimmed name compared case-insensitively with the enum
            // name.
            var categories = GetOk(_userClient.GetCategoriesList(), "получение категорий тегов");
            var category = categories?.Data?.FirstOrDefault(item => string.Equals(item.Name?.Trim(), categoryName.ToString(), StringComparison.OrdinalIgnoreCase));

            if (category == null)
            {
                // A missing category yields an empty list, but a failed category request yields
                // null, which GetCategoryTags treats as a failure and does not keep.
                return categories == null ? null : new List<TagModel>();
            }

            // Entries that are themselves categories, and tags with blank names, are skipped. Null
            // is returned when the tag request fails.
            return GetOk(_userClient.GetCategoryTags(category.Id), "получение тегов категории")?.Data?
                .Where(tag => !tag.IsCategory && !string.IsNullOrWhiteSpace(tag.Name))
                .Select(tag => new TagModel { TagValue = tag.Name, TagCategory = categoryName })
                .ToList();
        }

        private UserAttributesResult GetAttributes(UserId userId) => GetOk(_userClient.GetUserAttributes(userId), "получение атрибутов", userId)?.Result;

        private string[] GetSkus(UserId userId, Func<UserAttributesResult, List<UserAttributesResultValue>> dishes)
        {
            var attributes = GetAttributes(userId);

            // Items without RefId are skipped and the rest are expanded into their SKUs, dropping
            // blanks and duplicates. A failed request gives an empty array.
            return (attributes == null ? null : dishes(attributes))?
                .Where(item => item?.Value?.RefId != null)
                .SelectMany(item => item.Value.GetSkus())
                .Where(sku => !string.IsNullOrWhiteSpace(sku))
                .Distinct()
                .ToArray() ?? Array.Empty<string>();
        }

        private ActionsBalance GetActionsBalance(UserId userId) => GetOk(_userClient.GetUserActionsBalance(userId), "получение баланса акций", userId);

        private MarketingAction[] GetPersonalActions(UserId userId)
        {
            return GetOk(_userClient.GetMarketingActions(userId), "получение акций", userId)?.MarketingActionItems?.ToArray() ?? Array.Empty<MarketingAction>();
        }

        /// <summary>
        /// Привилегии гостя: остатки по доступным ему акциям
        /// </summary>
        private UserPrivilegeItem[] GetUserPrivileges(UserId userId)
        {
            // The remaining amount is the first non-null of count, quantity and discount, and the
            // action is kept only when that amount is above 0. For example, count 0 with quantity
            // 5 gives 0 and the action is dropped. The postfix names the unit of the field that
            // was chosen, and the amount is cast to int.
            return GetActionsBalance(userId)?.MarketingActionInfo?
                .Where(action => (action.RemainingCount ?? action.RemainingQuantity ?? action.RemainingDiscount) > 0)
                .Select(action => new UserPrivilegeItem
                {
                    Description = string.IsNullOrWhiteSpace(action.Description) ? action.Name : action.Description,
                    Count = (int)(action.RemainingCount ?? action.RemainingQuantity ?? action.RemainingDiscount ?? 0),
                    CountPostfix = action.RemainingCount != null ? "раз" : action.RemainingQuantity != null ? "шт." : "₽"
                })
                .ToArray() ?? Array.Empty<UserPrivilegeItem>();
        }

        private UserData WithHistory(UserData user)
        {
            // Returns the user unchanged if history is already present or there is no identifier.
            // Otherwise it reads the guest again with history, which gives null on failure.
            return user?.History != null || !TryGetUserId(user?.Phone, user?.OriginUserId, out var userId) ? user : GetUserWithHistory(userId);
        }

        private UserData GetUserWithHistory(UserId userId)
        {
            // Asks for history and accepts only an Ok answer.
            var user = GetUserInfo(userId, history: 1).Data;

            return user?.Status == ResponceStatus.Ok ? user : null;
        }

        private RestResponse<UserData> GetUserInfo(UserId userId, int timeout = 10, int history = 0)
        {
            var response = _userClient.GetUserInfo(userId, timeout, history);

            if (response?.Data == null)
            {
                _logger.WithoutSentry().Warning("Не удалось получить гостя {Key} {Value} из SailPlay: {ErMsg}", userId.Key, userId.Value, response?.ErrorMessage);
            }

            // Never returns null; an empty response stands in so callers can read Data directly.
            return response ?? new RestResponse<UserData>();
        }

        /// <summary>
        /// Ответ SailPlay, если он успешен; иначе пишет в лог и возвращает null
        /// </summary>
        private T GetOk<T>(RestResponse<T> response, string action, UserId? userId = null) where T : BaseSailPlayResponceContent
        {
            // Only a response whose data carries Ok status is returned. Transport errors and
            // SailPlay errors are both logged with their message.
            if (response?.Data is { Status: ResponceStatus.Ok })
            {
                return response.Data;
            }

            _logger.WithoutSentry().Warning("SailPlay: не удалось выполнить {Action} для {Key} {Value}: {Message}",
                action, userId?.Key, userId?.Value, response?.Data?.Message ?? response?.ErrorMessage);

            return null;
        }

        private static bool TryGetUserId(string phone, string card, out UserId userId)
        {
            // The phone wins when both are present. The out value is set even when both are blank,
            // so the return value must be checked before using it.
            userId = !string.IsNullOrWhiteSpace(phone) ? Phone(phone) : Card(card);

            return !string.IsNullOrWhiteSpace(phone) || !string.IsNullOrWhiteSpace(card);
        }

        /// <summary>
        /// Identifier pairs for the client: a phone maps to UserPhone and a card to OriginUserId.
        /// </summary>
        private static UserId Phone(string phone) => new(UserIdParam.UserPhone, phone);

        private static UserId Card(string card) => new(UserIdParam.OriginUserId, card);
    }
}
