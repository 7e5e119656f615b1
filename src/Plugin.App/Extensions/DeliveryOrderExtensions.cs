/*
 * Helpers that turn a front delivery order into the service's order body and fetch the front's
 * courier and cancel cause, caching each under a fixed key.
 */
using Client.MasterDelivery.Models.Order;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    public static class DeliveryOrderExtensions
    {
        /// <summary>
        /// PlaceId stays null and PaymentMethod stays CASH, the enum's zero value. Deleted items
        /// are dropped, but Sum is copied from ResultSum unchanged.
        /// </summary>
        public static RequestOrderEntity ToMDOrder(this IDeliveryOrder order) => new RequestOrderEntity
        {
            Number = order.Number,
            Comment = order.Comment,
            Sum = order.ResultSum,
            Delivery = new DeliveryEntity { Phone = order.Phone, Address = order.Address },
            Items = order.Items
                .Where(item => !item.Deleted)
                .Select(item => new ItemEntity { Name = item.Name, Amount = item.Amount, Price = item.Price })
                .ToList()
        };

        /// <summary>
        /// The front's first listed courier serves every order and is kept under the key Courier;
        /// First throws when the front lists none.
        /// </summary>
        public static IUser GetCourier(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("Courier", () => operationService.GetCouriers().First());

        public static IDeliveryCancelCause GetCancelCause(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("CancelCause", () => operationService.GetDeliveryCancelCauses().First());
    }
}
