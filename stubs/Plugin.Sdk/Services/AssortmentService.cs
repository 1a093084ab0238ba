// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Services): the host's active products looked up by id or number.
using System;
using System.Linq;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Menu;

namespace Plugin.Sdk.Services
{
    public class AssortmentService : IAssortmentService
    {
        private readonly IOperationService _operationService;

        public AssortmentService(IOperationService operationService)
        {
            _operationService = operationService;
        }

        /// The product whose id (Guid) or number equals the identifier; null when none.
        public IProduct GetProductByIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return null;
            }

            identifier = identifier.Trim();
            return _operationService.GetActiveProducts()
                .FirstOrDefault(p => Guid.TryParse(identifier, out var id)
                    ? p.Id == id
                    : string.Equals(p.Number, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }
}
