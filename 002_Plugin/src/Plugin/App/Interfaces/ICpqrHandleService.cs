/*
 * OnScan turns a scanned value and an order into QuickCheckinData; InvokeCpqr processes a scan for
 * an order and an optional client id.
 */
using System;
using Clients.SailPlay.Models;
using Plugin.App.Models.SailPlay;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces;

public interface ICpqrHandleService
{
    QuickCheckinData OnScan(string scanValue, IOrder order);
    void InvokeCpqr(string scanValue, IOrder order, Guid? clientId);
    Guid? GetYandexPaymentTypeId();
}
