/*
 * Changes the progress bar message without letting a null view manager or a failing call reach the
 * caller.
 */
using System;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class ViewManagerExtensions
    {
        public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, ILogger logger)
        {
            try
            {
                viewManager?.ChangeProgressBarMessage(message);
            }
            catch (Exception e)
            {
                // Errors are only logged, and with a null logger they are dropped silently.
                logger?.Error(e, "Обращение к ViewManager выдало ошибку {ErrorMessage}", e.Message);
            }
            
        }
    }
}
