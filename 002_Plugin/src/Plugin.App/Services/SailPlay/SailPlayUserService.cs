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
    /// <summary>
    /// Сервис работы с гостями SailPlay
    /// </summary>
    public sealed class SailPlayUserService : ISailPlayUserService
    {
        /// <summary>
        /// Кастомная переменная гостя: гость идентифицирован на кассе и заказ ещё не отправлен
        /// </summary>
        private const string CheckInVarName = "check_in";

        private static readonly TimeSpan TagsCacheTime = TimeSpan.FromHours(1);

        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly IUserClient _userClient;
        private readonly IExternalDataService _externalDataService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILifetimeScope _scope;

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

        #region Гость

        /// <inheritdoc />
        public UserData CreateGuest(string phone, RegistrationType registrationType)
        {
            return CreateGuest(new Dictionary<UserIdParam, object> { { UserIdParam.UserPhone, phone } }, registrationType);
        }

        /// <inheritdoc />
        public UserData CreateNewCard(string phone, string newCard, RegistrationType registrationType)
        {
            var user = CreateGuest(new Dictionary<UserIdParam, object>
            {
                { UserIdParam.UserPhone, phone },
                { UserIdParam.OriginUserId, newCard }
            }, registrationType);

            if (user != null || string.IsNullOrWhiteSpace(phone))
            {
                return user;
            }

            // Телефон уже занят гостем: карта заводится отдельным гостем и объединяется с ним
            if (CreateGuest(new Dictionary<UserIdParam, object> { { UserIdParam.OriginUserId, newCard } }, registrationType) == null)
            {
                return null;
            }

            var merged = GetOk(_userClient.MergeUsers(
                new KeyValuePair<FromUserParam, object>(FromUserParam.FromOid, newCard),
                new KeyValuePair<ToUserParam, object>(ToUserParam.ToPhone, phone)), "объединение гостей", Phone(phone));

            return merged == null ? null : GetUserDataByPhone(phone);
        }

        /// <inheritdoc />
        public UserData GetUserData(string card, int timeout = 10, int history = 0)
        {
            return GetUserInfo(Card(card), timeout, history).Data;
        }

        /// <inheritdoc />
        public UserData GetUserDataByPhone(string phone, int timeout = 10, int history = 0, IOrder order = null, bool canUpdateOfflineMode = false)
        {
            var response = GetUserInfo(Phone(phone), timeout, history);

            if (order != null && canUpdateOfflineMode)
            {
                order.ChangeOfflineMode(_externalDataService, response, _logger);
            }

            return response.Data;
        }

        /// <inheritdoc />
        public UserData UpdateUserData(string card, string newBirthDate = null, string newLastName = null, string newFirstName = null,
            string newMiddleName = null, Gender? newGender = null)
        {
            return UpdateUser(Card(card), newBirthDate, newLastName, newFirstName, newMiddleName, newGender);
        }

        /// <inheritdoc />
        public UserData UpdateUserDataByPhone(string phone, string newBirthDate = null, string newLastName = null, string newFirstName = null,
            string newMiddleName = null, Gender? newGender = null)
        {
            return UpdateUser(Phone(phone), newBirthDate, newLastName, newFirstName, newMiddleName, newGender);
        }

        /// <inheritdoc />
        public bool EnsureGuestCreated(IOrder order, RegistrationType registrationType, IOperationService operationService = null)
        {
            try
            {
                var client = OrderUserService.GetOrderClient(order, operationService);
                var phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? client?.Phones?.FirstOrDefault()?.Value;
                var card = client?.CardNumber;

                if (!TryGetUserId(phone, card, out var userId))
                {
                    _logger.Information("У гостя заказа {Num}:{Id} нет ни телефона, ни карты: создавать в SailPlay некого", order.Number, order.Id);
                    return true;
                }

                var user = GetUserInfo(userId).Data;

                if (user == null)
                {
                    return false;
                }

                if (user.Status == ResponceStatus.Ok)
                {
                    return true;
                }

                if (user.StatusCode != ResponceStatusCode.ClientNotFound)
                {
                    _logger.WithoutSentry().Warning("Гость {Key} {Value} заказа {Num} не получен из SailPlay: {Message}", userId.Key, userId.Value, order.Number, user.Message);
                    return false;
                }

                _logger.Information("Гость {Key} {Value} офлайн-заказа {Num}:{Id} не найден в SailPlay и будет создан", userId.Key, userId.Value, order.Number, order.Id);

                var ids = new Dictionary<UserIdParam, object>();
                if (!string.IsNullOrWhiteSpace(phone)) ids.Add(UserIdParam.UserPhone, phone);
                if (!string.IsNullOrWhiteSpace(card)) ids.Add(UserIdParam.OriginUserId, card);

                return CreateGuest(ids, registrationType) != null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось убедиться, что гость заказа {Num}:{Id} создан в SailPlay: {ErMsg}", order?.Number, order?.Id, e.Message);
                return false;
            }
        }

        #endregion

        #region Чекин

        /// <inheritdoc />
        public void StartCheckInByPhone(string phone) => StartCheckIn(Phone(phone));

        /// <inheritdoc />
        public void StartCheckInByCard(string card) => StartCheckIn(Card(card));

        /// <inheritdoc />
        public void CancelCheckInByPhone(string phone) => CancelCheckIn(Phone(phone));

        /// <inheritdoc />
        public void CancelCheckInByCard(string card) => CancelCheckIn(Card(card));

        private void StartCheckIn(KeyValuePair<UserIdParam, object> userId)
        {
            if (string.IsNullOrWhiteSpace(userId.Value as string))
            {
                return;
            }

            var response = _userClient.AddCustomVar(userId, CheckInVarName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _logger.Information("Чекин гостя {Key} {Value} в SailPlay: {Result}", userId.Key, userId.Value, response?.IsSuccessful == true ? "отмечен" : response?.ErrorMessage);
        }

        private void CancelCheckIn(KeyValuePair<UserIdParam, object> userId)
        {
            if (string.IsNullOrWhiteSpace(userId.Value as string))
            {
                return;
            }

            var response = _userClient.DeleteCustomVar(userId, CheckInVarName);
            _logger.Information("Отмена чекина гостя {Key} {Value} в SailPlay: {Result}", userId.Key, userId.Value, response?.IsSuccessful == true ? "выполнена" : response?.ErrorMessage);
        }

        #endregion

        #region Теги

        /// <inheritdoc />
        public List<TagModel> GetTags(string card, List<TagModel> tags = null) => GetTags(Card(card), tags);

        /// <inheritdoc />
        public List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null) => GetTags(Phone(phone), tags);

        /// <inheritdoc />
        public List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool refreshCache = false)
        {
            if (categoryName == TagCategoryName.FromLocalConfig)
            {
                return (_configurationService.Get().TagList ?? new List<string>())
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Select(tag => new TagModel { TagValue = tag.Trim(), TagCategory = categoryName })
                    .ToList();
            }

            var key = $"{nameof(SailPlayUserService)} {nameof(GetCategoryTags)} {categoryName}";

            if (refreshCache)
            {
                // При ошибке обновления остаётся прежний список
                var fresh = LoadCategoryTags(categoryName);

                if (fresh != null)
                {
                    _appCache.Add(key, fresh, TagsCacheTime);
                    return fresh;
                }
            }

            return _appCache.GetOrAdd(key, entry =>
            {
                var tags = LoadCategoryTags(categoryName);
                entry.AbsoluteExpiration = DateTimeOffset.Now.Add(tags == null ? TimeSpan.Zero : TagsCacheTime);
                return tags;
            });
        }

        /// <inheritdoc />
        public bool TryAddTagsToUser(List<string> tagsToAdd, string phone = null, string card = null)
        {
            if (tagsToAdd == null || !tagsToAdd.Any() || !TryGetUserId(phone, card, out var userId))
            {
                return false;
            }

            return GetOk(_userClient.AddUserTags(userId, null, tagsToAdd), "добавление тегов", userId) != null;
        }

        /// <inheritdoc />
        public bool TryRemoveTagsFromUser(List<string> tagsToRemove, string phone = null, string card = null)
        {
            if (tagsToRemove == null || !tagsToRemove.Any() || !TryGetUserId(phone, card, out var userId))
            {
                return false;
            }

            var response = _userClient.RemoveUserTags(userId, tagsToRemove);

            if (response is RestResponse<UserTags> tagsResponse)
            {
                return GetOk(tagsResponse, "удаление тегов", userId) != null;
            }

            return response?.IsSuccessful == true;
        }

        private List<TagModel> GetTags(KeyValuePair<UserIdParam, object> userId, List<TagModel> tags)
        {
            var userTags = GetOk(_userClient.GetUserTags(userId, tags?.Select(tag => tag.TagValue).ToList()), "получение тегов", userId);

            if (userTags == null)
            {
                return null;
            }

            var knownTags = tags ?? new[] { TagCategoryName.Visible, TagCategoryName.Manual, TagCategoryName.FromLocalConfig }
                .SelectMany(category => GetCategoryTags(category) ?? new List<TagModel>())
                .ToList();

            return ((IEnumerable<UserTag>)userTags.Events ?? Enumerable.Empty<UserTag>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => knownTags.FirstOrDefault(tag => tag.TagValue == item.Name)
                                ?? (tags == null ? new TagModel { TagValue = item.Name, TagCategory = TagCategoryName.Unknown } : null))
                .Where(tag => tag != null)
                .Distinct(new TagModelValueComparer())
                .ToList();
        }

        /// <summary>
        /// Теги категории SailPlay, названной как <paramref name="categoryName"/>; null, если SailPlay не ответил
        /// </summary>
        private List<TagModel> LoadCategoryTags(TagCategoryName categoryName)
        {
            var categories = GetOk(_userClient.GetCategoriesList(), "получение категорий тегов");
            var category = categories?.Data?.FirstOrDefault(item =>
                string.Equals(item.Name?.Trim(), categoryName.ToString(), StringComparison.OrdinalIgnoreCase));

            if (category == null)
            {
                if (categories != null)
                {
                    _logger.Information("Категория тегов {Category} не найдена в SailPlay", categoryName);
                }

                return categories == null ? null : new List<TagModel>();
            }

            return GetOk(_userClient.GetCategoryTags(category.Id), "получение тегов категории")?.Data?
                .Where(tag => !tag.IsCategory && !string.IsNullOrWhiteSpace(tag.Name))
                .Select(tag => new TagModel { TagValue = tag.Name, TagCategory = categoryName })
                .ToList();
        }

        #endregion

        #region Атрибуты, переменные и продукты

        /// <inheritdoc />
        public UserAttributesResult GetClientAttributes(string phone) => GetAttributes(Phone(phone));

        /// <inheritdoc />
        public CustomVarsResponse GetClientCustomVariables(string phone)
        {
            return GetOk(_userClient.GetCustomVars(Phone(phone)), "получение переменных", Phone(phone));
        }

        /// <inheritdoc />
        public string[] GetFavoriteProducts(string card) => GetSkus(Card(card), result => result.FavouriteDish);

        /// <inheritdoc />
        public string[] GetFavoriteProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.FavouriteDish);

        /// <inheritdoc />
        public string[] GetBonusProducts(string card) => GetSkus(Card(card), result => result.BonusDish);

        /// <inheritdoc />
        public string[] GetBonusProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.BonusDish);

        /// <inheritdoc />
        public string[] GetRecommendationProducts(string card) => GetSkus(Card(card), result => result.RecommendedDish);

        /// <inheritdoc />
        public string[] GetRecommendationProductsByPhone(string phone) => GetSkus(Phone(phone), result => result.RecommendedDish);

        private UserAttributesResult GetAttributes(KeyValuePair<UserIdParam, object> userId)
        {
            return GetOk(_userClient.GetUserAttributes(userId), "получение атрибутов", userId)?.Result;
        }

        private string[] GetSkus(KeyValuePair<UserIdParam, object> userId, Func<UserAttributesResult, List<UserAttributesResultValue>> dishes)
        {
            var attributes = GetAttributes(userId);

            if (attributes == null)
            {
                return Array.Empty<string>();
            }

            return (dishes(attributes) ?? new List<UserAttributesResultValue>())
                .Where(item => item?.Value?.RefId != null)
                .SelectMany(item => item.Value.GetSkus())
                .Where(sku => !string.IsNullOrWhiteSpace(sku))
                .Distinct()
                .ToArray();
        }

        #endregion

        #region Акции и привилегии

        /// <inheritdoc />
        public ActionsBalance GetActionsBalance(string card) => GetActionsBalance(Card(card));

        /// <inheritdoc />
        public ActionsBalance GetActionsBalanceByPhone(string phone) => GetActionsBalance(Phone(phone));

        /// <inheritdoc />
        public MarketingAction[] GetPersonalActions(UserData user)
        {
            return TryGetUserId(user?.Phone, user?.OriginUserId, out var userId) ? GetPersonalActions(userId) : Array.Empty<MarketingAction>();
        }

        /// <inheritdoc />
        public MarketingAction[] GetPersonalActions(string card) => GetPersonalActions(Card(card));

        /// <inheritdoc />
        public MarketingAction[] GetPersonalActionsByPhone(string phone) => GetPersonalActions(Phone(phone));

        /// <inheritdoc />
        public UserPrivilegeItem[] GetUserPrivileges(string card) => GetUserPrivileges(Card(card));

        /// <inheritdoc />
        public UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone) => GetUserPrivileges(Phone(phone));

        private ActionsBalance GetActionsBalance(KeyValuePair<UserIdParam, object> userId)
        {
            return GetOk(_userClient.GetUserActionsBalance(userId), "получение баланса акций", userId);
        }

        private MarketingAction[] GetPersonalActions(KeyValuePair<UserIdParam, object> userId)
        {
            return GetOk(_userClient.GetMarketingActions(userId), "получение акций", userId)?.MarketingActionItems?.ToArray()
                   ?? Array.Empty<MarketingAction>();
        }

        /// <summary>
        /// Привилегии гостя: остатки по доступным ему акциям
        /// </summary>
        private UserPrivilegeItem[] GetUserPrivileges(KeyValuePair<UserIdParam, object> userId)
        {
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

        #endregion

        #region История

        /// <inheritdoc />
        public OrderHistoryRow[] GetOrdersHistory(string card) => GetOrdersHistory(GetUserWithHistory(Card(card)));

        /// <inheritdoc />
        public OrderHistoryRow[] GetOrdersHistoryByPhone(string phone) => GetOrdersHistory(GetUserWithHistory(Phone(phone)));

        /// <inheritdoc />
        public OrderHistoryRow[] GetOrdersHistory(UserData user)
        {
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

        /// <inheritdoc />
        public PointsHistoryRow[] GetPointsHistory(string card) => GetPointsHistory(GetUserWithHistory(Card(card)));

        /// <inheritdoc />
        public PointsHistoryRow[] GetPointsHistoryByPhone(string phone) => GetPointsHistory(GetUserWithHistory(Phone(phone)));

        /// <inheritdoc />
        public PointsHistoryRow[] GetPointsHistory(UserData user)
        {
            user = WithHistory(user);

            if (user?.History == null)
            {
                return Array.Empty<PointsHistoryRow>();
            }

            // Баланс восстанавливается от текущего назад по подтверждённым операциям
            var balance = (int)(user.Points?.Confirmed ?? 0);
            var rows = new List<PointsHistoryRow>();

            foreach (var row in user.History.OrderByDescending(item => item.ActionDate))
            {
                rows.Add(new PointsHistoryRow
                {
                    Id = rows.Count + 1,
                    DateTime = row.ActionDate.LocalDateTime,
                    Name = row.Name,
                    Action = row.Action,
                    OrderNum = string.IsNullOrWhiteSpace(row.OrderNum) ? null : OrderNumSailPlayHelper.PrettifyOrderNum(row.OrderNum, _logger),
                    DeltaPoints = row.PointsDelta - row.DebitedPointsDelta,
                    Title = string.IsNullOrWhiteSpace(row.Name) ? row.Action : row.Name,
                    Description = row.IsCompleted ? "Подтверждено" : "Не подтверждено",
                    CurrentPointBalance = balance
                });

                if (row.IsCompleted)
                {
                    balance -= row.PointsDelta - row.DebitedPointsDelta;
                }
            }

            return rows.ToArray();
        }

        private UserData WithHistory(UserData user)
        {
            if (user?.History != null)
            {
                return user;
            }

            return TryGetUserId(user?.Phone, user?.OriginUserId, out var userId) ? GetUserWithHistory(userId) : null;
        }

        private UserData GetUserWithHistory(KeyValuePair<UserIdParam, object> userId)
        {
            var user = GetUserInfo(userId, history: 1).Data;

            return user?.Status == ResponceStatus.Ok ? user : null;
        }

        #endregion

        private UserData CreateGuest(Dictionary<UserIdParam, object> ids, RegistrationType registrationType)
        {
            var userId = ids.First();
            var created = GetOk(_userClient.CreateUser(ids), "создание гостя", userId);

            if (created == null)
            {
                return null;
            }

            _logger.Information("В SailPlay создан гость {@Ids}, регистрация: {Type}", ids, registrationType);
            TryAddTagsToUser(new List<string> { GetRegistrationTag(registrationType) },
                ids.TryGetValue(UserIdParam.UserPhone, out var phone) ? phone as string : null,
                ids.TryGetValue(UserIdParam.OriginUserId, out var card) ? card as string : null);

            var user = GetUserInfo(userId).Data;

            return user?.Status == ResponceStatus.Ok ? user : created;
        }

        private static string GetRegistrationTag(RegistrationType registrationType)
        {
            return registrationType == RegistrationType.Auto ? "Автоматическая регистрация на кассе" : "Регистрация кассиром";
        }

        private UserData UpdateUser(KeyValuePair<UserIdParam, object> userId, string birthDate, string lastName, string firstName,
            string middleName, Gender? gender)
        {
            var response = _userClient.UpdateUser(userId, new Dictionary<UpdateUserParam, object>
            {
                { UpdateUserParam.BirthDate, birthDate },
                { UpdateUserParam.LastName, lastName },
                { UpdateUserParam.FirstName, firstName },
                { UpdateUserParam.MiddleName, middleName },
                { UpdateUserParam.Sex, gender }
            });

            GetOk(response, "обновление гостя", userId);

            return response?.Data;
        }

        private RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> userId, int timeout = 10, int history = 0)
        {
            var response = _userClient.GetUserInfo(userId, timeout, history);

            if (response?.Data == null)
            {
                _logger.WithoutSentry().Warning("Не удалось получить гостя {Key} {Value} из SailPlay: {ErMsg}", userId.Key, userId.Value, response?.ErrorMessage);
            }

            return response ?? new RestResponse<UserData>();
        }

        /// <summary>
        /// Ответ SailPlay, если он успешен; иначе пишет в лог и возвращает null
        /// </summary>
        private T GetOk<T>(RestResponse<T> response, string action, KeyValuePair<UserIdParam, object>? userId = null)
            where T : BaseSailPlayResponceContent
        {
            if (response?.Data is { Status: ResponceStatus.Ok })
            {
                return response.Data;
            }

            _logger.WithoutSentry().Warning("SailPlay: не удалось выполнить {Action} для {Key} {Value}: {Message}",
                action, userId?.Key, userId?.Value, response?.Data?.Message ?? response?.ErrorMessage);

            return null;
        }

        private static bool TryGetUserId(string phone, string card, out KeyValuePair<UserIdParam, object> userId)
        {
            userId = !string.IsNullOrWhiteSpace(phone) ? Phone(phone) : Card(card);

            return !string.IsNullOrWhiteSpace(phone) || !string.IsNullOrWhiteSpace(card);
        }

        private static KeyValuePair<UserIdParam, object> Phone(string phone) => new(UserIdParam.UserPhone, phone);

        private static KeyValuePair<UserIdParam, object> Card(string card) => new(UserIdParam.OriginUserId, card);
    }
}
