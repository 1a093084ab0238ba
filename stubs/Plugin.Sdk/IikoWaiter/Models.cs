// Stand-in for the maker's iikoWaiter server library (Server.IikoWaiter): contracts, request and response models, exceptions.
using System;
using System.Collections.Generic;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter.Interfaces
{
    /// What iikoWaiter asks of the loyalty plug-in; implemented by the plug-in.
    public interface IIikoWaiterIntegrationService
    {
        CheckinResponse CheckIn(Guid orderId, CheckinRequest request);

        void CancelCheckIn(Guid orderId);

        LoyaltyResponse GetLoyalty(Guid orderId);

        PaymentLimitsResponse GetPaymentLimits(Guid orderId);
    }

    /// The HTTP server iikoWaiter calls.
    public interface IIikoWaiterServer
    {
        void Start(string host, int port);

        void Stop();

        void Restart(string host, int port);
    }
}

namespace Server.IikoWaiter.Models
{
    public class CheckinRequest
    {
        /// Phone or card number the waiter entered or scanned.
        public string Value { get; set; }
    }

    public class CheckinResponse
    {
    }

    public class LoyaltyResponse
    {
        public List<string> ProductSKUs { get; set; }

        public List<object> Suggestions { get; set; }

        public List<UserWallet> UserWallets { get; set; }
    }

    public class UserWallet
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public decimal Balance { get; set; }
    }

    public class PaymentLimitsResponse
    {
        public decimal BonusSum { get; set; }

        public decimal DepositSum { get; set; }
    }

    public class ErrorResponse
    {
        public string Message { get; set; }
    }
}

namespace Server.IikoWaiter.Exceptions
{
    /// An error whose message is shown to the waiter (HTTP 400).
    public class UserFacingException : Exception
    {
        public UserFacingException(string message)
            : base(message)
        {
        }
    }

    /// No order with the id (HTTP 404).
    public class OrderNotFoundException : UserFacingException
    {
        public OrderNotFoundException(Guid orderId)
            : base($"Заказ {orderId} не найден")
        {
        }
    }
}
