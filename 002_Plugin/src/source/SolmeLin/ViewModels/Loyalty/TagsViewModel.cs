/*
 * Loads a loyalty customer's tags and attributes for one phone number and exposes them as a
 * bindable collection for a routed WPF view. LoadTagsCommand wraps LoadTagsObservable, which runs
 * LoadTags on a task-pool thread and delivers completion on RxApp.MainThreadScheduler. LoadTags
 * queries the user service, filters and orders the tags, appends formatted attribute entries
 * through AddAttributes, and swaps in a new Tags collection on the host view's dispatcher.
 * InitSubscriptions should be called with the view's disposables so that exceptions surfaced by
 * the command are logged.
 */
using Clients.SailPlay.ResponceContent;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Resto.Front.Api.UI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Plugin.App.Models.SailPlay;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Acts both as a routed page of its host screen and as a screen with its own Router.
    /// </summary>
    public class TagsViewModel : ReactiveObject, IRoutableViewModel, IScreen
    {
        private readonly ILogger _logger;
        private readonly ISailPlayUserService _sailPlayUserService;
        /// <summary>
        /// Phone number used for every service query; the public Phone property is a separate value
        /// and is not read by LoadTags.
        /// </summary>
        private readonly string _phone;

        public TagsViewModel(ILogger logger,
                             IViewManager viewManager,
                             ISailPlayUserService sailPlayUserService,
                             string phone,
                             IScreen screen)
        {
            Router = new RoutingState();
            _logger = logger;
            ViewManager = viewManager;
            _sailPlayUserService = sailPlayUserService;
            _phone = phone;
            HostScreen = screen;
            // The command has no parameter and no can-execute condition, so it can be invoked
            // whenever the view requests a load.
            LoadTagsCommand = ReactiveCommand.CreateFromObservable(LoadTagsObservable);
            Tags = new ObservableCollection<TagModel>();
            WindowVisible = true;
        }
        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }
        [Reactive] public ObservableCollection<TagModel> Tags { get; set; }
        [Reactive] public bool WindowVisible { get; set; }

        /// <summary>
        /// Resolves to null when the host screen is not an AppRouterScreen, because of the "as"
        /// cast and the null-conditional access.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as Plugin.Sdk.Wpf.ViewModels.AppRouterScreen)?.View.Dispatcher;

        /// <summary>
        /// Роутинг.
        /// </summary>
        public string UrlPathSegment => "TagsView";

        /// <summary>
        /// Метод инициализирует подписки команд.
        /// </summary>
        /// <param name="disposables">Композитный диспоузабл.</param>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // Errors that escape the command pipeline are only logged, which keeps the command
            // usable for later invocations.
            LoadTagsCommand.ThrownExceptions
                           .Subscribe(ex => _logger.Error(ex, ex.Message))
                           .DisposeWith(disposables);
        }

        /// <summary>
        /// Хост-приложение роутинга.
        /// </summary>
        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        /// <summary>
        /// Команда загрузки тегов.
        /// </summary>
        public ReactiveCommand<Unit, Unit> LoadTagsCommand { get; }

        /// <summary>
        /// Управление состоянием маршрутизатора.
        /// Изменения происходят через его методы NavigateAndReset,NavigateBack,Navigate
        /// </summary>
        public RoutingState Router { get; }


        /// <summary>
        /// Загружает теги.
        /// </summary>
        public void LoadTags()
        {
            List<TagModel> tagValues;

            // Нужно обязательно отобразить зарегистрированного пользователя, даже если
            // его теги и атрибуты не нашлись на сайлплее.

            try
            {
                // A null result from the service becomes an empty list, so the sorting and
                // filtering below always have a sequence to work on.
                var tags = _sailPlayUserService.GetTagsByPhone(_phone)?.ToList() ?? new List<TagModel>();
                var clientAttributes = _sailPlayUserService.GetClientAttributes(_phone);
                // OrderBy on a bool puts false before true, so non-Visible tags come first and
                // Visible tags last; the sort is stable, so tags keep their service order within
                // each group. Tags with blank values are then dropped.
                tagValues = tags.OrderBy(tag => tag.TagCategory == TagCategoryName.Visible)
                                .Where(v => !string.IsNullOrWhiteSpace(v.TagValue))
                                .ToList();

                // Attribute entries are appended after the sorted tags, so they always appear at
                // the end of the list.
                AddAttributes(clientAttributes, tagValues);

                // The whole collection is replaced rather than mutated, so the [Reactive] setter
                // raises one change notification on the view's UI thread.
                Dispatcher.Invoke(() => Tags = new ObservableCollection<TagModel>(tagValues));
            }
            catch (Exception exeption)
            {
                // On any failure, including a failed service call, the view is left with an empty
                // list instead of stale tags.
                Tags = new ObservableCollection<TagModel>();
                _logger.Error(exeption, exeption.Message);
            }
        }


        /// <summary>
        /// Добавляет атрибуты пользователя к значениям тегов для дальнейшего отображения
        /// </summary>
        /// <param name="attrs">Атрибуты пользователя</param>
        /// <param name="tags">Значения тегов</param>
        private void AddAttributes(UserAttributesResult attrs, List<TagModel> tags)
        {
            // Without attributes, the tag list is left exactly as LoadTags built it.
            if (attrs == null)
            {
                return;
            }

            // The only caller passes the result of ToList, which is never null.
            if (tags == null)
            {
                tags = new List<TagModel>();
            }

            // Добавление типа программы лояльности
            if (!string.IsNullOrEmpty(attrs.LoyaltyStatus?.FirstOrDefault()?.Value))
            {
                // Each attribute contributes at most one entry, taken from the first element of
                // its collection; null or empty collections and empty values are skipped.
                tags.Add(new TagModel()
                {
                    TagCategory = TagCategoryName.Attribute,
                    TagValue = attrs.LoyaltyStatus.First().Value
                });
            }

            // Добавление любимого молока
            if (!string.IsNullOrEmpty(attrs.FavoriteMilk?.FirstOrDefault()?.Value))
            {
                // Insert(0, prefix) places the label before the value, e.g. a first FavoriteMilk
                // value of "oat" becomes "Любимое молоко oat".
                tags.Add(new TagModel()
                {
                    TagCategory = TagCategoryName.Attribute,
                    TagValue = attrs.FavoriteMilk.First().Value.Insert(0, "Любимое молоко ")
                });
            }

            // Добавление любимой температуры
            if (!string.IsNullOrEmpty(attrs.TempPreference?.FirstOrDefault()?.Value))
            {
                tags.Add(new TagModel()
                {
                    TagCategory = TagCategoryName.Attribute,
                    TagValue = attrs.TempPreference.First().Value.Insert(0, "Предпочитаемая температура ")
                });
            }

            // Добавление любимых сиропов
            if (!string.IsNullOrEmpty(attrs.FavoriteSyrup?.FirstOrDefault()?.Value))
            {
                tags.Add(new TagModel()
                {
                    TagCategory = TagCategoryName.Attribute,
                    TagValue = attrs.FavoriteSyrup.First().Value.Insert(0, "Предпочитаемый сироп ")
                });
            }

            // Добавление любимого объема
            if (!string.IsNullOrEmpty(attrs.FavoriteSize?.FirstOrDefault()?.Value))
            {
                tags.Add(new TagModel()
                {
                    TagCategory = TagCategoryName.Attribute,
                    TagValue = attrs.FavoriteSize.First().Value.Insert(0, "Объем ")
                });
            }

            // Добавление список запретов 
            if (attrs.DietRestrictions?.FirstOrDefault()?.Value is List<string> restrictionList
                && restrictionList.Any())
            {
                // Only a value that is a non-empty List<string> reaches this point. The items are
                // joined with commas, e.g. ["nuts", "gluten"] becomes "nuts, gluten".
                var restrictionListStr = string.Join(", ", restrictionList);

                // A single item gets the singular label ("Ограничение nuts"); two or more get the
                // plural label with a colon ("Ограничения: nuts, gluten").
                if (restrictionList.Count == 1)
                {
                    tags.Add(new TagModel()
                    {
                        TagCategory = TagCategoryName.Attribute,
                        TagValue = restrictionListStr.Insert(0, "Ограничение ")
                    });
                }
                else
                {
                    tags.Add(new TagModel()
                    {
                        TagCategory = TagCategoryName.Attribute,
                        TagValue = restrictionListStr.Insert(0, "Ограничения: ")
                    });
                }
            }
        }

        public IObservable<Unit> LoadTagsObservable()
        {
            // Task.Factory.StartNew moves the blocking service calls off the UI thread. StartAsync
            // then emits one Unit on the main-thread scheduler when LoadTags finishes.
            return Observable.StartAsync(() => Task.Factory.StartNew(LoadTags), RxApp.MainThreadScheduler);
        }
    }
}
