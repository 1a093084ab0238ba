// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Extensions.Operations): typed external operations over the host's byte[] ones, data as UTF-8 JSON.
using System;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Extensions.Operations
{
    public static class OperationExtensions
    {
        /// Registers the plug-in's operation serviceName/operationName; the handler's exceptions are logged and passed to the caller.
        /// Each call's data and answer are logged (the plug-in's one caller passes logData: true).
        public static IDisposable RegisterExternalOperation<TRequest, TResponse>(this IOperationService operationService,
            string serviceName, string operationName,
            Func<(TRequest request, string login, int restaurantId, Guid sessionId), TResponse> handler,
            ILogger logger, bool logData)
        {
            logger ??= Log.Logger;
            var registration = operationService.RegisterExternalOperation(serviceName, operationName, args =>
            {
                var json = args.data == null ? null : Encoding.UTF8.GetString(args.data);
                logger.Information("Вызов внешней операции {Service}.{Operation} от {Login}: {Data}", serviceName, operationName, args.login, json);

                try
                {
                    var request = string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<TRequest>(json);
                    var response = JsonConvert.SerializeObject(handler((request, args.login, args.restaurantId, args.sessionId)));
                    logger.Information("Ответ внешней операции {Service}.{Operation}: {Data}", serviceName, operationName, response);

                    return Encoding.UTF8.GetBytes(response);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Ошибка внешней операции {Service}.{Operation}: {ErMsg}", serviceName, operationName, ex.Message);
                    throw;
                }
            });

            logger.Information("Зарегистрирована внешняя операция {Service}.{Operation}", serviceName, operationName);
            return registration;
        }

        /// Calls the operation serviceName/operationName of the plug-in with the module id; its errors are logged and thrown.
        public static TResponse CallExternalOperation<TRequest, TResponse>(this IOperationService operationService,
            int moduleId, string serviceName, string operationName, TRequest request, ILogger logger)
        {
            logger ??= Log.Logger;
            try
            {
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
                var result = operationService.CallExternalOperation(moduleId, serviceName, operationName, data);
                var json = result == null ? null : Encoding.UTF8.GetString(result);
                logger.Debug("Внешняя операция {Service}.{Operation} ответила: {Data}", serviceName, operationName, json);

                return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<TResponse>(json);
            }
            catch (Exception ex)
            {
                logger.Warning("Не удалось вызвать внешнюю операцию {Service}.{Operation} модуля {ModuleId}: {ErMsg}", serviceName, operationName, moduleId, ex.Message);
                throw;
            }
        }
    }
}
