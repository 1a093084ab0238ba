// Stand-in for the maker's iikoWaiter server library (Server.IikoWaiter): an HttpListener on host:port routing iikoWaiter's JSON requests to the plug-in.
//   POST   /orders/{orderId}/checkin         {"value": phone or card}  -> CheckinResponse
//   DELETE /orders/{orderId}/checkin                                   -> {}
//   GET    /orders/{orderId}/loyalty                                   -> LoyaltyResponse (null when no guest)
//   GET    /orders/{orderId}/payment-limits                            -> PaymentLimitsResponse
// Errors answer {"message": ...}: 400 UserFacingException or bad request, 404 OrderNotFoundException or unknown path, 500.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using Server.IikoWaiter.Exceptions;
using Server.IikoWaiter.Interfaces;
using Server.IikoWaiter.Models;

namespace Server.IikoWaiter
{
    public class IikoWaiterServer : IIikoWaiterServer, IDisposable
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly object _sync = new object();
        private readonly IIikoWaiterIntegrationService _integrationService;
        private readonly ILogger _logger;
        private volatile HttpListener _listener;

        public IikoWaiterServer(IIikoWaiterIntegrationService integrationService, ILogger logger)
        {
            _integrationService = integrationService;
            _logger = logger ?? Log.Logger;
        }

        public string Prefix { get; private set; }

        public void Start(string host, int port)
        {
            lock (_sync)
            {
                if (_listener != null)
                {
                    _logger.Information("Сервер IikoWaiter уже запущен на {Prefix}", Prefix);
                    return;
                }

                var bindHost = string.IsNullOrWhiteSpace(host) || host == "0.0.0.0" || host == "*" ? "+" : host;
                var prefix = $"http://{bindHost}:{port}/";
                var listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                try
                {
                    listener.Start();
                }
                catch (Exception ex)
                {
                    listener.Close();
                    _logger.Error(ex, "Не удалось запустить сервер IikoWaiter на {Prefix}: {ErMsg}", prefix, ex.Message);
                    return;
                }

                _listener = listener;
                Prefix = prefix;
                new Thread(() => Listen(listener)) { IsBackground = true, Name = "IikoWaiterServer" }.Start();
                _logger.Information("Сервер IikoWaiter запущен на {Prefix}", prefix);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_listener == null)
                {
                    return;
                }

                // Listen ends once its listener is no longer the current one (under Mono IsListening may stay true after Close)
                var listener = _listener;
                _listener = null;
                listener.Close();
                _logger.Information("Сервер IikoWaiter на {Prefix} остановлен", Prefix);
            }
        }

        public void Restart(string host, int port)
        {
            lock (_sync)
            {
                Stop();
                Start(host, port);
            }
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening || _listener != listener)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Ошибка сервера IikoWaiter: {ErMsg}", ex.Message);
                    continue;
                }

                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            object body;
            try
            {
                (status, body) = Route(request);
            }
            catch (OrderNotFoundException ex)
            {
                (status, body) = (404, new ErrorResponse { Message = ex.Message });
            }
            catch (UserFacingException ex)
            {
                (status, body) = (400, new ErrorResponse { Message = ex.Message });
            }
            catch (JsonException ex)
            {
                (status, body) = (400, new ErrorResponse { Message = "Некорректный запрос: " + ex.Message });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка обработки запроса IikoWaiter {Method} {Path}", request.HttpMethod, request.Url.AbsolutePath);
                (status, body) = (500, new ErrorResponse { Message = ex.Message });
            }

            _logger.Information("IikoWaiter: {Method} {Path} -> {Status}", request.HttpMethod, request.Url.AbsolutePath, status);

            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonSettings));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                _logger.Warning("Не удалось отправить ответ IikoWaiter: {ErMsg}", ex.Message);
            }
        }

        private (int, object) Route(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Trim('/').ToLowerInvariant().Split('/');
            if (segments.Length < 3 || segments[0] != "orders")
            {
                return (404, new ErrorResponse { Message = "Метод не найден" });
            }

            if (!Guid.TryParse(segments[1], out var orderId))
            {
                throw new UserFacingException($"Некорректный идентификатор заказа {segments[1]}");
            }

            var action = string.Join("/", segments, 2, segments.Length - 2);
            var method = request.HttpMethod.ToUpperInvariant();
            switch (action)
            {
                case "checkin" when method == "POST":
                    var checkin = JsonConvert.DeserializeObject<CheckinRequest>(ReadBody(request), JsonSettings);
                    if (string.IsNullOrWhiteSpace(checkin?.Value))
                    {
                        throw new UserFacingException("Не указан телефон или номер карты гостя");
                    }

                    return (200, _integrationService.CheckIn(orderId, checkin) ?? new CheckinResponse());
                case "checkin" when method == "DELETE":
                    _integrationService.CancelCheckIn(orderId);
                    return (200, new CheckinResponse());
                case "loyalty" when method == "GET":
                    return (200, _integrationService.GetLoyalty(orderId));
                case "payment-limits" when method == "GET":
                    return (200, _integrationService.GetPaymentLimits(orderId));
                default:
                    return (404, new ErrorResponse { Message = "Метод не найден" });
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
