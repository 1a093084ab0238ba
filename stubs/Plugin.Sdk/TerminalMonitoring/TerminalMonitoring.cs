// Stand-in for the maker's terminal monitoring SDK (TerminalMonitoring.Sdk): diagnostic results of a terminal's plug-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
    /// Keeps the latest result of each check (component and key) and logs every accepted one.
    public class DiagnosticItemProcessingService : IDiagnosticItemProcessingService
    {
        private readonly ConcurrentDictionary<string, DiagnosticItem> _items = new ConcurrentDictionary<string, DiagnosticItem>();
        private readonly ILogger _logger;

        public DiagnosticItemProcessingService(ILogger logger)
        {
            _logger = logger ?? Log.Logger;
        }

        public IReadOnlyList<DiagnosticItem> Items => _items.Values.OrderBy(i => i.ExecutionTime).ToList();

        public void AcceptModel(DiagnosticItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            _items[$"{item.ComponentKey}/{item.DiagnosticKey}"] = item;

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
