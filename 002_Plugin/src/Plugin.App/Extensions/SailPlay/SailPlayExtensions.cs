using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Models;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions.SailPlay
{
    /// <summary>
    /// Корзина SailPlay из позиций заказа iiko
    /// </summary>
    public static class SailPlayExtensions
    {
        /// <summary>
        /// Корзина для calc и purchases: позиции по номеру (num), модификаторы отдельными позициями со ссылкой на родителя.
        /// Цена позиции - её сумма в заказе до скидки SailPlay (<paramref name="discount"/> - уже применённая скидка по id элемента заказа).
        /// </summary>
        public static Dictionary<int, Product> GetCart(this IEnumerable<IOrderRootItem> items, ProductSendSettings settings,
            IReadOnlyDictionary<Guid, decimal> discount)
        {
            var cart = new Dictionary<int, Product>();

            foreach (var product in items.GetProducts(settings, discount))
            {
                if (cart.TryGetValue(product.Id, out var same))
                {
                    same.Price += product.Price;
                    same.Quantity += product.Quantity;
                    same.Discount += product.Discount;
                    continue;
                }

                cart.Add(product.Id, product);
            }

            return cart;
        }

        public static List<Product> GetProducts(this IEnumerable<IOrderRootItem> items, ProductSendSettings settings,
            IReadOnlyDictionary<Guid, decimal> discount)
        {
            var products = new List<Product>();

            foreach (var item in items?.OfType<IOrderProductItem>() ?? Enumerable.Empty<IOrderProductItem>())
            {
                if (item.Amount == 0)
                {
                    continue;
                }

                var parentNum = item.GetSailPlayId();
                products.Add(CreateProduct(item.Product, item.Amount, item.ResultSum, GetDiscount(discount, item.Id), parentNum, settings, null));

                foreach (var modifier in item.AssignedModifiers ?? Enumerable.Empty<IOrderModifierItem>())
                {
                    if (modifier.Amount == 0)
                    {
                        continue;
                    }

                    products.Add(CreateProduct(modifier.Product, modifier.Amount, modifier.ResultSum, GetDiscount(discount, modifier.Id),
                        modifier.GetSailPlayId(item.Id), settings, parentNum));
                }
            }

            return products;
        }

        /// <summary>
        /// Номер позиции блюда в корзине SailPlay
        /// </summary>
        public static int GetSailPlayId(this IOrderProductItem item)
        {
            return ToPositionNum(item.Id.ToByteArray());
        }

        /// <summary>
        /// Номер позиции модификатора в корзине SailPlay
        /// </summary>
        public static int GetSailPlayId(this IOrderModifierItem modifier, Guid parentId)
        {
            return ToPositionNum(parentId.ToByteArray().Concat(modifier.Id.ToByteArray()).ToArray());
        }

        /// <summary>
        /// Артикул товара в SailPlay: номенклатурный номер или id (по настройке отправки)
        /// </summary>
        public static string GetSku(this IProduct product, ProductSendSettings settings)
        {
            // Служебное блюдо-комментарий всегда идёт по артикулу, по нему его и ищут
            if (product.Number == Constants.CommentProductArtickle)
            {
                return product.Number;
            }

            return settings?.SendingById == true || string.IsNullOrWhiteSpace(product.Number)
                ? product.Id.ToString()
                : product.Number;
        }

        /// <summary>
        /// Артикул категории в SailPlay: название группы или её id (по настройке отправки)
        /// </summary>
        public static string GetSku(this IProductGroup group, ProductSendSettings settings)
        {
            return settings?.SendingById == true ? group.Id.ToString() : group.Name;
        }

        private static Product CreateProduct(IProduct product, decimal amount, decimal sum, decimal discount, int num,
            ProductSendSettings settings, int? parentNum)
        {
            return new Product
            {
                Id = num,
                Sku = product.GetSku(settings),
                Name = product.Name,
                Quantity = amount,
                Price = sum + discount,
                Discount = discount,
                ParentPositionNum = parentNum,
                IsModifer = parentNum.HasValue
            };
        }

        private static decimal GetDiscount(IReadOnlyDictionary<Guid, decimal> discount, Guid itemId)
        {
            return discount != null && discount.TryGetValue(itemId, out var sum) ? sum : 0;
        }

        private static int ToPositionNum(byte[] bytes)
        {
            // FNV-1a: номер не меняется между запусками и одинаков для заказа и его дочерних заказов
            var hash = 2166136261u;

            foreach (var b in bytes)
            {
                hash = unchecked((hash ^ b) * 16777619u);
            }

            return (int)(hash % (uint)int.MaxValue) + 1;
        }
    }
}
