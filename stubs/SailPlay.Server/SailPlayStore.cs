// Stand-in for the SailPlay cloud API (sailplay.ru): the partner's data in memory and every method Clients.SailPlay calls.
// Cart positions are {num: {sku, price (sum of the position), quantity, name?}}; amounts of points are whole numbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SailPlay.Server
{
    public sealed class SailPlayStore
    {
        private sealed class User
        {
            public string Id, Phone, Card, FirstName, LastName, MiddleName, Email, BirthDate;
            public int Sex, Confirmed, Spent;
            public readonly Dictionary<string, DateTime> Tags = new Dictionary<string, DateTime>();
            public readonly Dictionary<string, string> Vars = new Dictionary<string, string>();
        }

        private sealed class Purchase
        {
            public string Id, OrderNum;
            public User User;
            public int WriteOff, Accrual;
            public decimal Price;
            public DateTime Date;
            public List<string> Actions, Promocodes;
            public JObject Cart;
        }

        private sealed class Calc
        {
            public JObject Cart, Json;
            public int WriteOff, Accrual;
            public decimal Paid;
            public List<string> Actions = new List<string>(), Promocodes = new List<string>();
        }

        private readonly JObject _seed, _department;
        private readonly decimal _percent, _share;
        private readonly Dictionary<string, Func<Dictionary<string, string>, JObject>> _routes;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        /// <summary>
        /// Users, purchases, tags and basket items exist only in these in-memory collections and
        /// are lost when the process ends, unlike the public service, which keeps a partner's data
        /// between sessions.
        /// </summary>
        private readonly List<User> _users = new List<User>();
        private readonly List<Purchase> _purchases = new List<Purchase>();
        private readonly List<JObject> _tags = new List<JObject>(), _purchaseAttributes, _departments;
        private readonly Dictionary<string, JObject> _categories = new Dictionary<string, JObject>(), _products = new Dictionary<string, JObject>();
        private readonly Random _random = new Random();
        private int _lastId = 1000;

        public SailPlayStore(JObject seed)
        {
            _seed = seed;
            _department = (JObject)seed["department"];
            _percent = (decimal)seed["points_percent"];
            _share = (decimal)seed["max_writeoff_share"];
            _purchaseAttributes = seed["purchase_attributes"].Select(a => (JObject)a.DeepClone()).ToList();
            _departments = new List<JObject> { new JObject { ["id"] = _department["id"], ["key"] = _department["key"], ["name"] = _department["name"], ["attributes"] = new JArray() } };
            foreach (var category in seed["tag_categories"])
                foreach (var tag in category["tags"])
                    NewTag((string)tag, (string)category["id"]);

            _routes = new Dictionary<string, Func<Dictionary<string, string>, JObject>>
            {
                ["api/v2/users/add"] = AddUser,
                ["api/v2/users/info"] = a => WithUser(a, u => UserJson(u, Int(a, "history") == 1)),
                ["api/v2/users/update"] = UpdateUser,
                ["api/v2/users/merge"] = MergeUsers,
                ["api/v2/users/tags/add"] = a => WithUser(a, u => AddTags(u, a)),
                ["api/v2/users/tags/list"] = a => WithUser(a, u => UserTags(u, List(a, "tags"))),
                ["api/v2/users/tags/delete"] = a => WithUser(a, u => { List(a, "tags").ForEach(t => u.Tags.Remove(t)); return Ok(); }),
                ["api/v2/tags/tree/flat-categories-list"] = a => Ok(new JObject { ["data"] = new JArray(_seed["tag_categories"].Select(CategoryJson)) }),
                ["api/v2/tags/tree/flat-list"] = CategoryTags,
                ["api/v2/marketing-actions/list"] = a => Ok(new JObject { ["marketing_actions"] = new JArray(_seed["marketing_actions"].Select(m => m.DeepClone())) }),
                ["api/v2/marketing-actions/balance"] = a => WithUser(a, ActionsBalance),
                ["api/v2/users/attributes/get-values-by-user"] = a => WithUser(a, UserAttributes),
                ["api/v2/users/custom-vars/get/batch"] = a => WithUser(a, u => GetVars(u, a)),
                ["api/v2/users/custom-vars/add"] = a => WithUser(a, u => AddVars(u, a)),
                ["api/v2/users/custom-vars/delete"] = a => WithUser(a, u => u.Vars.Remove(Str(a, "name") ?? "") ? Ok() : Error("Custom var is not set")),
                ["api/v2/marketing-actions/calc/light"] = CalcLight,
                ["api/v2/purchases/new"] = NewPurchase,
                ["api/v1/purchases/delete"] = DeletePurchase,
                ["api/v2/purchases/purchase-attributes/list"] = a => Ok(new JObject { ["attributes"] = new JArray(_purchaseAttributes) }),
                ["api/v2/purchases/purchase-attributes/add"] = AddPurchaseAttribute,
                ["api/v2/promocodes/info"] = a => SearchPromocodes(a, null),
                ["api/v2/promocodes/search"] = a => SearchPromocodes(a, FindUser(a, "user_phone", "origin_user_id")),
                ["api/v2/promocodes/list-for-user"] = a => WithUser(a, u => PromocodesForUser(u, Str(a, "number"))),
                ["api/v2/partners/departments/list"] = a => Ok(new JObject { ["departments"] = new JArray(_departments) }),
                ["api/v2/basket/categories/add"] = a => SaveBasketItem(a, _categories, "parent_sku", true),
                ["api/v2/basket/categories/edit"] = a => SaveBasketItem(a, _categories, "parent_sku", false),
                ["api/v2/basket/products/add"] = a => SaveBasketItem(a, _products, "category_sku", true),
                ["api/v2/basket/products/edit"] = a => SaveBasketItem(a, _products, "category_sku", false),
                ["api/v2/sender/messages/send/sms-code"] = SendSmsCode,
            };
        }

        // Answers a call to {path} or null when no such method exists.
        public JObject Handle(string path, Dictionary<string, string> args)
        {
            lock (_routes)
            {
                if (path == "api/v2/login")
                    return Str(args, "store_department_id") == (string)_department["id"] && Str(args, "store_department_key") == (string)_department["key"]
                           && Str(args, "pin_code") == (string)_department["pin_code"]
                        ? Ok(new JObject { ["token"] = Add(_tokens, Guid.NewGuid().ToString("N")), ["enabled"] = true })
                        : Error("Wrong store department id, key or pin code");
                if (!_routes.TryGetValue(path, out var route))
                    return null;
                if (!_tokens.Contains(Str(args, "token") ?? "") || Str(args, "store_department_id") != (string)_department["id"])
                    return Error("Invalid token or store department");
                return route(args);
            }
        }

        public static JObject Error(string message, int? code = null) =>
            new JObject { ["status"] = "error", ["message"] = message, ["status_code"] = code };

        private static JObject Ok(JObject data = null)
        {
            var answer = new JObject { ["status"] = "ok" };
            if (data != null) answer.Merge(data);
            return answer;
        }

        private static string Add(HashSet<string> set, string value) { set.Add(value); return value; }
        private string NextId() => (++_lastId).ToString(CultureInfo.InvariantCulture);
        private static string Str(Dictionary<string, string> a, string name) => a.TryGetValue(name, out var v) && v.Length > 0 ? v : null;
        private static int Int(Dictionary<string, string> a, string name) => int.TryParse(Str(a, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        private static string Digits(string phone) => phone == null ? null : new string(phone.Where(char.IsDigit).ToArray());

        // A list sent as a JSON array or as comma separated words.
        private static List<string> List(Dictionary<string, string> a, string name)
        {
            var text = Str(a, name)?.Trim();
            if (text == null) return new List<string>();
            return text.StartsWith("[") ? JArray.Parse(text).Select(t => (string)t).ToList()
                : text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }

        // ---------------- users ----------------

        private User FindUser(Dictionary<string, string> a, string phoneName, string cardName)
        {
            var phone = Digits(Str(a, phoneName));
            var card = Str(a, cardName);
            return phone != null ? _users.FirstOrDefault(u => u.Phone == phone)
                : card != null ? _users.FirstOrDefault(u => u.Card == card) : null;
        }

        private static bool NamesUser(Dictionary<string, string> a) => Str(a, "user_phone") != null || Str(a, "origin_user_id") != null;

        private JObject WithUser(Dictionary<string, string> a, Func<User, JObject> action)
        {
            var user = FindUser(a, "user_phone", "origin_user_id");
            return user == null ? Error("User not found", -4000) : action(user);
        }

        private JObject UserJson(User u, bool history = false)
        {
            var json = Ok(new JObject
            {
                ["id"] = u.Id, ["phone"] = u.Phone, ["origin_user_id"] = u.Card, ["first_name"] = u.FirstName, ["last_name"] = u.LastName,
                ["middle_name"] = u.MiddleName, ["sex"] = u.Sex, ["birth_date"] = u.BirthDate, ["email"] = u.Email,
                ["points"] = new JObject { ["confirmed"] = u.Confirmed, ["unconfirmed"] = 0, ["spent"] = u.Spent, ["spent_extra"] = 0, ["total"] = u.Confirmed },
            });
            if (history)
                json["history"] = new JArray(_purchases.Where(p => p.User == u).Select(p => new JObject
                {
                    ["id"] = p.Id, ["name"] = "Покупка " + p.OrderNum, ["action"] = "purchase", ["action_date"] = p.Date, ["is_completed"] = true,
                    ["points_delta"] = p.Accrual, ["debited_points_delta"] = p.WriteOff, ["order_num"] = p.OrderNum, ["price"] = p.Price,
                    ["store_department_id"] = int.Parse((string)_department["id"]),
                }));
            return json;
        }

        private void ApplyFields(User u, Dictionary<string, string> a)
        {
            u.FirstName = Str(a, "first_name") ?? u.FirstName;
            u.LastName = Str(a, "last_name") ?? u.LastName;
            u.MiddleName = Str(a, "middle_name") ?? u.MiddleName;
            u.Email = Str(a, "email") ?? u.Email;
            u.BirthDate = Str(a, "birth_date") ?? u.BirthDate;
            if (Str(a, "sex") != null) u.Sex = Int(a, "sex");
        }

        private JObject AddUser(Dictionary<string, string> a)
        {
            var phone = Digits(Str(a, "user_phone"));
            var card = Str(a, "origin_user_id");
            if (phone == null && card == null) return Error("user_phone or origin_user_id is required");
            if (_users.Any(u => phone != null && u.Phone == phone || card != null && u.Card == card)) return Error("User already exists");
            var user = new User { Id = NextId(), Phone = phone, Card = card };
            ApplyFields(user, a);
            _users.Add(user);
            return UserJson(user);
        }

        private JObject UpdateUser(Dictionary<string, string> a) => WithUser(a, u =>
        {
            var phone = Digits(Str(a, "new_phone") ?? (u.Phone == null ? Str(a, "add_phone") : null));
            if (phone != null && _users.Any(o => o != u && o.Phone == phone)) return Error("Phone belongs to another user");
            u.Phone = phone ?? u.Phone;
            ApplyFields(u, a);
            return UserJson(u);
        });

        private JObject MergeUsers(Dictionary<string, string> a)
        {
            User from = FindUser(a, "from_phone", "from_oid"), to = FindUser(a, "to_phone", "to_oid");
            if (from == null || to == null) return Error("User not found", -4000);
            if (from == to) return Error("Cannot merge a user with itself");
            to.Confirmed += from.Confirmed;
            to.Spent += from.Spent;
            to.Card ??= from.Card;
            to.Phone ??= from.Phone;
            foreach (var tag in from.Tags) to.Tags[tag.Key] = tag.Value;
            foreach (var v in from.Vars.Where(v => !to.Vars.ContainsKey(v.Key))) to.Vars[v.Key] = v.Value;
            _purchases.Where(p => p.User == from).ToList().ForEach(p => p.User = to);
            _users.Remove(from);
            return UserJson(to);
        }

        // ---------------- tags, attributes, custom vars, marketing actions ----------------

        private JObject NewTag(string name, string parentId)
        {
            var tag = new JObject { ["id"] = NextId(), ["name"] = name, ["parent_id"] = parentId, ["is_category"] = false, ["kind"] = "tag", ["create_date"] = DateTime.Now };
            _tags.Add(tag);
            return tag;
        }

        private JObject AddTags(User u, Dictionary<string, string> a)
        {
            var tags = List(a, "tags");
            if (tags.Count == 0) return Error("tags is required");
            foreach (var name in tags)
            {
                if (!_tags.Any(t => (string)t["name"] == name)) NewTag(name, null);
                u.Tags[name] = DateTime.Now;
            }
            return UserTags(u, tags);
        }

        private JObject UserTags(User u, List<string> only) => Ok(new JObject
        {
            ["events"] = new JArray(u.Tags.Where(t => only.Count == 0 || only.Contains(t.Key)).Select(t =>
            {
                var tag = (JObject)_tags.First(x => (string)x["name"] == t.Key).DeepClone();
                tag["create_date"] = t.Value;
                return tag;
            }))
        });

        private JObject CategoryJson(JToken c) => new JObject
        {
            ["id"] = c["id"], ["name"] = c["name"], ["is_category"] = true, ["kind"] = "category", ["category_color"] = c["category_color"],
            ["has_children"] = _tags.Any(t => (string)t["parent_id"] == (string)c["id"]), ["is_deletable"] = false, ["is_system"] = false,
        };

        private JObject CategoryTags(Dictionary<string, string> a)
        {
            var tags = _tags.Where(t => (string)t["parent_id"] == Str(a, "parent_id")).ToList();
            int perPage = Math.Max(1, Int(a, "per_page")), page = Math.Max(1, Int(a, "page"));
            return Ok(new JObject
            {
                ["page"] = page, ["per_page"] = perPage, ["total"] = tags.Count, ["last_page"] = Math.Max(1, (tags.Count + perPage - 1) / perPage),
                ["data"] = new JArray(tags.Skip((page - 1) * perPage).Take(perPage).Select(t => new JObject
                    { ["id"] = t["id"], ["name"] = t["name"], ["parent_id"] = t["parent_id"], ["is_category"] = false, ["kind"] = "tag" })),
            });
        }

        private int TimesApplied(User u, string actionId) => _purchases.Count(p => p.User == u && p.Actions.Contains(actionId));

        private JObject ActionsBalance(User u) => Ok(new JObject
        {
            ["marketing_actions_info"] = new JArray(_seed["marketing_actions"].Select(m =>
            {
                var action = (JObject)m.DeepClone();
                action["remaining_count"] = Math.Max(0, (int)m["limit_per_user"] - TimesApplied(u, (string)m["id"]));
                return action;
            }))
        });

        private JObject UserAttributes(User u)
        {
            var sum = _purchases.Where(p => p.User == u).Sum(p => p.Price);
            var level = _seed["loyalty_levels"].Where(l => (decimal)l["from_sum"] <= sum).OrderBy(l => (decimal)l["from_sum"]).LastOrDefault();
            var result = new JObject();
            if (level != null)
                result["loyalty_status"] = new JArray(new JObject
                    { ["title"] = "Уровень", ["description"] = "Уровень по сумме покупок", ["value"] = level["value"], ["value_id"] = _seed["loyalty_levels"].ToList().IndexOf(level) + 1 });
            // favourite dish: the sku the guest bought most of
            var favourite = _purchases.Where(p => p.User == u).SelectMany(p => p.Cart["positions"]).GroupBy(r => (string)r["product"]["sku"])
                .Where(g => g.Key != null).OrderByDescending(g => g.Sum(r => (decimal)r["quantity"])).Select(g => g.Key).FirstOrDefault();
            if (favourite != null)
                result["Favorite Dish"] = new JArray(new JObject { ["value"] = new JObject { ["ref_type"] = "sku", ["ref_id"] = favourite } });
            return Ok(new JObject { ["result"] = result });
        }

        private JObject AddVars(User u, Dictionary<string, string> a)
        {
            var vars = JObject.Parse(Str(a, "vars") ?? "{}");
            var unknown = vars.Properties().Select(p => p.Name).FirstOrDefault(n => !_seed["custom_vars"].Any(d => (string)d == n));
            if (vars.Count == 0 || unknown != null) return Error("Unknown custom var " + unknown);
            foreach (var p in vars.Properties()) u.Vars[p.Name] = (string)p.Value;
            return Ok();
        }

        private JObject GetVars(User u, Dictionary<string, string> a)
        {
            var names = List(a, "names");
            return Ok(new JObject
            {
                ["user"] = new JObject { ["phone"] = u.Phone, ["origin_user_id"] = u.Card, ["email"] = u.Email },
                ["vars"] = new JArray(u.Vars.Where(v => names.Count == 0 || names.Contains(v.Key)).Select(v => new JObject { ["name"] = v.Key, ["value"] = v.Value })),
            });
        }

        // ---------------- calc and purchases ----------------

        private Calc Compute(Dictionary<string, string> a, User user)
        {
            // Points to accrue and the write-off limit come only from the seed's fixed percentage
            // and share, the seed's promocode percentages and the seed's per-user action limits,
            // whereas the public service computes them from the loyalty rules the partner
            // configures.
            var calc = new Calc();
            var positions = JObject.Parse(Str(a, "cart") ?? "{}").Properties().Select(p => new JObject
            {
                ["num"] = int.Parse(p.Name, CultureInfo.InvariantCulture), ["sku"] = p.Value["sku"], ["name"] = p.Value["name"],
                ["price"] = (decimal)p.Value["price"], ["quantity"] = (decimal?)p.Value["quantity"] ?? 1m,
            }).ToList();

            var factor = 1m;
            var applied = new JArray();
            foreach (var number in List(a, "promocodes"))
            {
                var promocode = _seed["promocodes"].FirstOrDefault(p => (string)p["number"] == number);
                if (promocode == null || !(bool)promocode["can_be_applied"] || (bool)promocode["is_expired"]) continue;
                factor *= 1 - (decimal)promocode["discount_percent"] / 100;
                calc.Promocodes.Add(number);
                applied.Add(new JObject { ["id"] = "promocode-" + number, ["alias"] = "promocode", ["name"] = $"Промокод {number}: скидка {promocode["discount_percent"]}%" });
            }
            foreach (var p in positions) p["new_price"] = Math.Round((decimal)p["price"] * factor, 2);

            var total = positions.Sum(p => (decimal)p["new_price"]);
            var max = (int)Math.Floor(_share * total);
            var maxForUser = Math.Min(user?.Confirmed ?? 0, max);
            calc.WriteOff = Math.Max(0, Math.Min(Int(a, "discount_points_writeoff"), maxForUser));
            foreach (var p in positions)
                p["discount_points"] = total == 0 ? 0 : (int)Math.Floor(calc.WriteOff * (decimal)p["new_price"] / total);
            var rest = calc.WriteOff - positions.Sum(p => (int)p["discount_points"]);
            foreach (var p in positions.OrderByDescending(p => (decimal)p["new_price"]).Take(rest))
                p["discount_points"] = (int)p["discount_points"] + 1;

            var possible = new JArray();
            var extra = 0;
            foreach (var action in _seed["marketing_actions"])
                if ((decimal)action["min_total"] <= total && (user == null || TimesApplied(user, (string)action["id"]) < (int)action["limit_per_user"]))
                {
                    applied.Add(action.DeepClone());
                    calc.Actions.Add((string)action["id"]);
                    extra += (int)action["extra_points"];
                }
                else possible.Add(action.DeepClone());

            var rows = new JArray();
            foreach (var p in positions)
            {
                var paid = (decimal)p["new_price"] - (int)p["discount_points"];
                var points = (int)Math.Floor(paid * _percent / 100);
                var sku = (string)p["sku"];
                _products.TryGetValue(sku ?? "", out var product);
                _categories.TryGetValue((string)product?["category_sku"] ?? "", out var category);
                calc.Paid += paid;
                calc.Accrual += points;
                rows.Add(new JObject
                {
                    ["num"] = p["num"], ["price"] = p["price"], ["new_price"] = paid, ["quantity"] = p["quantity"], // after promocodes and write-off
                    ["discount_points"] = p["discount_points"], ["discount_points_max"] = Math.Floor(_share * (decimal)p["new_price"]),
                    ["points"] = points, ["points_rate"] = _percent / 100,
                    ["product"] = new JObject { ["sku"] = sku, ["name"] = (string)p["name"] ?? (string)product?["name"] },
                    ["category"] = category == null ? null : new JObject { ["sku"] = category["sku"], ["name"] = category["name"] },
                });
            }
            calc.Accrual += extra;
            calc.Cart = new JObject
            {
                ["positions_count"] = positions.Count, ["positions"] = rows, ["total_price"] = calc.Paid, ["total_points"] = calc.Accrual,
                ["total_discount_points_max"] = max, ["total_discount_points_max_for_user"] = maxForUser,
                ["extra_points"] = new JObject { ["points_delta"] = extra }, ["text_blocks"] = new JArray(),
            };
            calc.Json = new JObject
            {
                ["cart"] = calc.Cart, ["marketing_actions_applied"] = applied, ["possible_marketing_actions"] = possible, ["recommendations"] = new JArray(),
            };
            return calc;
        }

        private JObject CalcLight(Dictionary<string, string> a)
        {
            var user = FindUser(a, "user_phone", "origin_user_id");
            return user == null && NamesUser(a) ? Error("User not found", -4000) : Ok(Compute(a, user).Json);
        }

        private JObject NewPurchase(Dictionary<string, string> a)
        {
            var orderNum = Str(a, "order_num");
            if (orderNum == null) return Error("order_num is required");
            if (_purchases.Any(p => p.OrderNum == orderNum)) return Error("Purchase with this order_num already exists", -3006);
            var user = FindUser(a, "user_phone", "origin_user_id");
            if (user == null && NamesUser(a)) return Error("User not found", -4000);

            var calc = Compute(a, user);
            var purchase = new Purchase
            {
                Id = NextId(), OrderNum = orderNum, User = user, WriteOff = calc.WriteOff, Accrual = user == null ? 0 : calc.Accrual,
                Price = calc.Paid, Date = DateTime.Now, Actions = user == null ? new List<string>() : calc.Actions, Promocodes = calc.Promocodes, Cart = calc.Cart,
            };
            _purchases.Add(purchase);
            if (user != null)
            {
                user.Confirmed += purchase.Accrual - purchase.WriteOff;
                user.Spent += purchase.WriteOff;
            }
            return Ok(new JObject
            {
                ["purchase"] = new JObject
                {
                    ["id"] = purchase.Id, ["order_num"] = orderNum, ["is_completed"] = true, ["completed_date"] = purchase.Date, ["purchase_date"] = purchase.Date,
                    ["points_delta"] = purchase.Accrual - purchase.WriteOff, ["price"] = purchase.Price, ["user_id"] = user?.Id,
                    ["store_department_id"] = _department["id"], ["public_key"] = Guid.NewGuid().ToString("N"),
                },
                ["cart"] = calc.Json,
            });
        }

        private JObject DeletePurchase(Dictionary<string, string> a)
        {
            var purchase = _purchases.FirstOrDefault(p => p.OrderNum == Str(a, "order_num"));
            if (purchase == null) return Error("Purchase not found");
            _purchases.Remove(purchase);
            if (purchase.User != null)
            {
                purchase.User.Confirmed += purchase.WriteOff - purchase.Accrual;
                purchase.User.Spent -= purchase.WriteOff;
            }
            return Ok(new JObject { ["id"] = purchase.Id, ["order_num"] = purchase.OrderNum });
        }

        private JObject AddPurchaseAttribute(Dictionary<string, string> a)
        {
            var alias = Str(a, "alias");
            if (alias == null) return Error("alias is required");
            if (_purchaseAttributes.Any(x => (string)x["alias"] == alias)) return Error("Attribute " + alias + " already exists");
            var attribute = new JObject
            {
                ["id"] = _purchaseAttributes.Select(x => (int)x["id"]).DefaultIfEmpty().Max() + 1, ["alias"] = alias,
                ["value_type"] = Str(a, "value_type") ?? "str", ["description"] = alias, ["create_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            _purchaseAttributes.Add(attribute);
            return Ok(attribute);
        }

        // ---------------- promocodes, basket, sms ----------------

        private JObject PromocodeJson(JToken p, User user) => new JObject
        {
            ["number"] = p["number"], ["can_be_applied"] = (bool)p["can_be_applied"] && !(bool)p["is_expired"], ["is_expired"] = p["is_expired"],
            ["is_published"] = true, ["is_referral"] = false,
            ["applied_count"] = _purchases.Count(x => (user == null || x.User == user) && x.Promocodes.Contains((string)p["number"])),
            ["marketing_action"] = new JArray(new JObject { ["id"] = "promocode-" + p["number"], ["alias"] = "promocode", ["name"] = $"Скидка {p["discount_percent"]}%" }),
        };

        private JObject SearchPromocodes(Dictionary<string, string> a, User user)
        {
            if (user == null && NamesUser(a)) return Error("User not found", -4000);
            var promocode = _seed["promocodes"].FirstOrDefault(p => string.Equals((string)p["number"], Str(a, "number"), StringComparison.OrdinalIgnoreCase));
            return promocode == null ? Error("Promocode not found") : Ok(new JObject { ["promocodes"] = new JArray(PromocodeJson(promocode, user)) });
        }

        private JObject PromocodesForUser(User user, string number) => Ok(new JObject
        {
            ["promocodes"] = new JArray(_seed["promocodes"].Where(p => number == null || (string)p["number"] == number).Select(p => PromocodeJson(p, user))),
        });

        private JObject SaveBasketItem(Dictionary<string, string> a, Dictionary<string, JObject> items, string parentName, bool add)
        {
            string sku = Str(a, "sku"), name = Str(a, "name"), parent = Str(a, parentName);
            if (sku == null || name == null) return Error("sku and name are required");
            if (add == items.ContainsKey(sku)) return Error(add ? "Sku " + sku + " already exists" : "Sku " + sku + " not found");
            if (parent != null && !_categories.ContainsKey(parent)) return Error("Category " + parent + " not found");
            if (parent == sku && items == _categories) return Error("A category cannot be its own parent");
            items[sku] = new JObject { ["sku"] = sku, ["name"] = name, [parentName] = parent };
            return Ok(new JObject { [items == _products ? "product" : "category"] = items[sku].DeepClone() });
        }

        private JObject SendSmsCode(Dictionary<string, string> a)
        {
            var phone = Digits(Str(a, "phone"));
            if (string.IsNullOrEmpty(phone)) return Error("phone is required");
            if (Str(a, "text")?.Contains("$[sms_code]") != true) return Error("text must contain $[sms_code]");
            // No SMS is sent. The random code, from 1000 to 9999, only comes back in the answer,
            // whereas the public service delivers the text with the code to the phone.
            return Ok(new JObject { ["sms_code"] = _random.Next(1000, 10000).ToString(CultureInfo.InvariantCulture) });
        }
    }
}
