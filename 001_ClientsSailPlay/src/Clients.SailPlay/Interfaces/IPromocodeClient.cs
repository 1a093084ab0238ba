/*
 * Promocode lookups by number, optionally scoped to a user identified by phone or origin user id.
 * GetPromocodeInfo is marked Obsolete, so callers get a compiler warning.
 */
using System;
using System.Collections.Generic;
using Clients.SailPlay.ResponceContent;
using RestSharp;
using Clients.SailPlay.Params;

namespace Clients.SailPlay.Interfaces
{
    public interface IPromocodeClient
    {
        [Obsolete("В api SailPlay нет такого роута")]
        RestResponse<PromocodesResponceContent> GetPromocodeInfo(string number);
        RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> userIdParam, string number);
        RestResponse<PromocodesResponceContent> SearchPromocode(string number, KeyValuePair<UserIdParam, object>? userIdParam = null);
    }
}
