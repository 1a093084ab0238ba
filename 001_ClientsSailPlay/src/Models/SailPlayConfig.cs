/*
 * Connection settings for SailPlay. Only Server has a default, so IsValid fails until the id, key
 * and pin code are set.
 */
namespace Clients.SailPlay.Models
{
    public class SailPlayConfig
    {
        public string Server { get; set; } = "https://sailplay.ru";

        public string StoreDepartmentKey { get; set; }

        public string StoreDepartmentId { get; set; }

        public string PinCode { get; set; }
    }
}
