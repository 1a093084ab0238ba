/*
 * Purchase operations: request bodies are dictionaries keyed by the CalcParam and
 * CreatePurchaseParam enums, and purchases are deleted by order number.
 */
using System.Collections.Generic;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Interfaces
{
    public interface IPurchaseClient
    {
        /// <summary>
        /// A default userIdParam has Key UserPhone, the enum's zero member, and a null Value.
        /// </summary>
        RestResponse<CalcData> Calc(Dictionary<CalcParam, object> requestParams, KeyValuePair<UserIdParam, object> userIdParam = default, int? timeout = null);
        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> requestParams, KeyValuePair<UserIdParam, object> userIdParam = default);
        RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);

        RestResponse<PurchaseAttributeResponseContent> GetPurchaseAttribute();
        RestResponse<CreatePurchaseAttributeResponseContent> CreatePurchaseAttribute(string attributeName);
    }
}
