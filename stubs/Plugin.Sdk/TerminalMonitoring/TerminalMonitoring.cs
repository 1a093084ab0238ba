// Stand-in for the maker's terminal monitoring SDK (TerminalMonitoring.Sdk): diagnostic results of a terminal's plug-in.
using System;
using Serilog;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;

namespace TerminalMonitoring.Sdk.Models
{
    public class DiagnosticItem
    {
        public Guid Id { get; set; }

        public Guid TerminalId { get; set; }

        public string ComponentKey { get; set; }

        public string DiagnosticKey { get; set; }

        public bool Success { get; set; }

        public string Description { get; set; }

        public DateTimeOffset ExecutionTime { get; set; }
    }
}

namespace TerminalMonitoring.Sdk.Interfaces
{
    public interface IDiagnosticItemProcessingService
    {
        void AcceptModel(DiagnosticItem item);
    }
}

namespace TerminalMonitoring.Sdk.Services
{
    /// Logs every accepted result of a check (component and key).
    public class DiagnosticItemProcessingService : IDiagnosticItemProcessingService
    {
        private readonly ILogger _logger;

        public DiagnosticItemProcessingService(ILogger logger)
        {
            _logger = logger ?? Log.Logger;
        }

        public void AcceptModel(DiagnosticItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (item.Success)
            {
                _logger.Information("Диагностика {Component} {Key}: успешно", item.ComponentKey, item.DiagnosticKey);
            }
            else
            {
                _logger.Warning("Диагностика {Component} {Key}: ошибка — {Description}", item.ComponentKey, item.DiagnosticKey, item.Description);
            }
        }
    }
}
