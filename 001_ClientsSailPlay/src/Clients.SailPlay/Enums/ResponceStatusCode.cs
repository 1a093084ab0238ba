/*
 * Named negative status_code values that BaseSailPlayResponceContent.StatusCode can hold.
 */
namespace Clients.SailPlay.Enums
{
    public enum ResponceStatusCode
    {
        ClientNotFound = -4000,
        PurchaseAlreadyExist = -3006
    }
}
