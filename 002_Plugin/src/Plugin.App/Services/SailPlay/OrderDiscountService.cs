/*
 * Turns the per-position discounts of a SailPlay calc result into per-item sums. These are applied
 * to the iiko order as one flexible-sum discount of the type named "SailPlay". Positions are
 * matched to dishes and modifiers through the same position numbers the cart builder derives from
 * item ids. UpdateDiscount replaces the applied discount only when the sums differ and, unless
 * forced, keeps it once the order is at Bill status. DeleteDiscount always keeps it at Bill
 * status. Reads start from the order fetched again by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Скидка SailPlay в заказе iiko: суммы по элементам заказа из позиций calc
    /// </summary>
    public sealed class OrderDiscountService : IOrderDiscountService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public OrderDiscountService(IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <inheritdoc />
        public string DiscountName => "SailPlay";

        /// <inheritdoc />
        public void UpdateDiscount(IOrder order, CartData cartData, IOperationService operationService,
            bool forceUpdateForBill = false)
        {
            // A null operation service falls back to the injected one. The order is then reloaded
            // by id, so the current discounts are compared.
            operationService ??= _operationService;
            order = operationService.TryGetOrderById(order.Id);

            if (order is null || cartData is null)
            {
                return;
            }

            var applied = GetAppliedSailPlayDiscount(order);

            // Пречек уже напечатан со скидкой: меняем её только по явному запросу
            if (order.Status == OrderStatus.Bill && applied is not null && !forceUpdateForBill)
            {
                _logger.Information("Скидка SailPlay в заказе {Num}:{Id} не обновлена, т.к. заказ в статусе пречека", order.Number, order.Id);
                return;
            }

            var discountType = GetDiscountType();

            // Without a discount type named "SailPlay" nothing can be applied; this is logged as a
            // warning.
            if (discountType is null)
            {
                _logger.WithoutSentry().Warning("Тип скидки {Name} не найден в iikoOffice, установка скидки пропущена", DiscountName);
                return;
            }

            var sums = GetDiscountSums(order, cartData);

            // The edit is skipped when the applied sums already equal the new ones, avoiding a
            // delete and re-add.
            if (IsSame(applied?.DiscountSumByOrderItemId, sums))
            {
                return;
            }

            try
            {
                // The old discount is deleted and the new one added in one session with a single
                // submit. When the new sums are empty, only the delete happens, which removes the
                // SailPlay discount.
                var editor = operationService.CreateEditSession();

                if (applied is not null)
                {
                    editor.DeleteDiscount(applied, order);
                }

                if (sums.Count > 0)
                {
                    editor.AddFlexibleSumDiscount(sums, discountType, order);
                }

                operationService.SubmitChanges(editor, _credentials);
                _logger.Information("В заказе {Num}:{Id} установлена скидка SailPlay на сумму {Sum}", order.Number, order.Id, sums.Values.Sum());
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "Не удалось установить скидку SailPlay в заказ {Num}:{Id}: {ErMsg}", order.Number, order.Id, e.Message);
            }
        }

        /// <inheritdoc />
        public decimal GetOrderDiscount(IOrder order)
        {
            // Total of the applied SailPlay discount, or 0 when none is applied.
            return GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId?.Values.Sum() ?? 0;
        }

        /// <inheritdoc />
        public IDiscountType GetDiscountType()
        {
            var discountTypes = _operationService.GetDiscountTypes()
                .Where(item => string.Equals(item.Name?.Trim(), DiscountName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Among types named "SailPlay" (trimmed, case-insensitive), an active one is
            // preferred, otherwise the first found; null when none exists.
            return discountTypes.FirstOrDefault(item => item.IsActive) ?? discountTypes.FirstOrDefault();
        }

        /// <inheritdoc />
        public void DeleteDiscount(IOrder order, IOperationService operationService)
        {
            operationService ??= _operationService;
            order = operationService.TryGetOrderById(order.Id);
            var applied = order is null ? null : GetAppliedSailPlayDiscount(order);

            if (applied is null)
            {
                return;
            }

            // Unlike UpdateDiscount, there is no override here: the discount stays while the order
            // is at Bill status.
            if (order.Status == OrderStatus.Bill)
            {
                _logger.Debug("Скидка SailPlay в заказе {Num}:{Id} оставлена, т.к. заказ в статусе пречека", order.Number, order.Id);
                return;
            }

            try
            {
                var editor = operationService.CreateEditSession();
                editor.DeleteDiscount(applied, order);
                operationService.SubmitChanges(editor, _credentials);
                _logger.Information("Из заказа {Num}:{Id} удалена скидка SailPlay", order.Number, order.Id);
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "Не удалось удалить скидку SailPlay из заказа {Num}:{Id}: {ErMsg}", order.Number, order.Id, e.Message);
            }
        }

        /// <inheritdoc />
        public decimal GetSailPlayDiscount(IOrder order, CartData cart)
        {
            // Computes the discount the cart would give without touching the order.
            return GetDiscountSums(order, cart).Values.Sum();
        }

        /// <inheritdoc />
        public IAppliedDiscountItem GetAppliedSailPlayDiscount(IOrder order)
        {
            var discountType = GetDiscountType();
            // Uses the current order by id when it can be fetched, otherwise the passed object.
            order = _operationService.TryGetOrderById(order.Id) ?? order;

            if (discountType is null || order.Discounts is null)
            {
                return null;
            }

            return order.Discounts.FirstOrDefault(item => item.DiscountType?.Id == discountType.Id);
        }

        /// <summary>
        /// Скидка по элементам заказа: позиция корзины находится по номеру (num) блюда или модификатора
        /// </summary>
        private static Dictionary<Guid, decimal> GetDiscountSums(IOrder order, CartData cart)
        {
            var sums = new Dictionary<Guid, decimal>();

            if (order?.Items is null || cart?.Positions is null)
            {
                return sums;
            }

            // Positions sharing a num are summed first. For example, two positions with num 5 and
            // discounts 30.004 and 10 give 40.004 for num 5.
            var discountByNum = cart.Positions
                .GroupBy(position => position.Num)
                .ToDictionary(group => group.Key, group => group.Sum(position => position.Discount));

            foreach (var item in order.Items.OfType<IOrderProductItem>())
            {
                // A dish is matched by its own position number. A modifier is matched by the
                // number built from its parent id and its own id, as in the cart.
                AddSum(sums, item.Id, discountByNum, item.GetSailPlayId());

                foreach (var modifier in item.AssignedModifiers ?? Enumerable.Empty<IOrderModifierItem>())
                {
                    AddSum(sums, modifier.Id, discountByNum, modifier.GetSailPlayId(item.Id));
                }
            }

            return sums;
        }

        private static void AddSum(Dictionary<Guid, decimal> sums, Guid itemId, Dictionary<int, decimal> discountByNum, int num)
        {
            // Stored rounded to two places and only when positive. For example, 40.004 becomes
            // 40.00, while 0.004 rounds to 0 and the item gets no entry.
            if (discountByNum.TryGetValue(num, out var discount) && Math.Round(discount, 2) > 0)
            {
                sums[itemId] = Math.Round(discount, 2);
            }
        }

        private static bool IsSame(IReadOnlyDictionary<Guid, decimal> applied, Dictionary<Guid, decimal> sums)
        {
            // Zero entries in the applied discount are ignored, so {A: 40, B: 0} equals new sums
            // {A: 40}. Otherwise counts and every key's value must match.
            var current = applied?.Where(item => item.Value != 0).ToList() ?? new List<KeyValuePair<Guid, decimal>>();

            return current.Count == sums.Count
                   && current.All(item => sums.TryGetValue(item.Key, out var sum) && sum == item.Value);
        }
    }
}
