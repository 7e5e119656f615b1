using Client.MasterDelivery.Enums;

namespace Plugin.App.Models
{
    /// <summary>A front's order followed in Master Delivery; kept as JSON in the order's external data "MasterDelivery".</summary>
    public class MasterDeliveryOrder
    {
        /// <summary>
        /// The id returned by CreateOrder, used in the service's orders/{id} paths.
        /// </summary>
        public string MasterDeliveryId { get; set; }
        public Guid IikoDeliveryOrderId { get; set; }
        public StatusOrder MasterDeliveryStatus { get; set; }
    }
}
