/*
 * Plain data classes for the delivery client: its settings, the order it posts, and the order and
 * courier it reads back. Newtonsoft writes and reads them by these property names as declared.
 */
using Client.MasterDelivery.Enums;

namespace Client.MasterDelivery.Models
{
    public class MasterDeliveryConfig
    {
        public string Server { get; set; }
        public List<string> DeliverySources { get; set; }
        public List<string> PaymentTypes { get; set; }
    }
}

namespace Client.MasterDelivery.Models.Order
{
    public class RequestOrderEntity
    {
        public string PlaceId { get; set; }
        public int Number { get; set; }
        public string Comment { get; set; }
        public decimal Sum { get; set; }
        public DeliveryEntity Delivery { get; set; }
        public List<ItemEntity> Items { get; set; }
    }

    public class DeliveryEntity
    {
        public string Phone { get; set; }
        public string Address { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
    }

    public class ItemEntity
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    public class ResponseOrderEntity
    {
        /// <summary>
        /// A reply without a status field leaves this at NEW, the enum's zero value, so an absent
        /// status cannot be told apart from a new order.
        /// </summary>
        public StatusOrder Status { get; set; }
        public string CancelReason { get; set; }
    }
}

namespace Client.MasterDelivery.Models.Courier
{
    public class CourierEntity
    {
        public string CourierName { get; set; }
        public string PhoneNumber { get; set; }
    }
}
