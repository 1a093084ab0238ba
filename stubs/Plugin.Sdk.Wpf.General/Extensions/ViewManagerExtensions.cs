// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Extensions): asks the host for an administrator's pin.
using Autofac;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var pin = viewManager.ShowKeyboard("Введите пин-код администратора");
            if (string.IsNullOrWhiteSpace(pin))
                return false;

            var operationService = PluginContext.Container.Resolve<IOperationService>();
            try
            {
                var credentials = operationService.AuthenticateByPin(pin);
                return operationService.GetUser(credentials)?.IsAdmin == true;
            }
            catch (FrontApiException)
            {
                return false;
            }
        }
    }
}
