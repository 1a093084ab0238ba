namespace Plugin.App.Services.SailPlay
{
    public sealed class SailPlayOrderSenderService
    {
    }
}
