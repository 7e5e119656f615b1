// Stand-in for iikoFront itself: a front that holds its delivery orders in memory and does the plug-in API's operations on them.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Resto.Front.Api
{
    public class InMemoryFront : IOperationService, INotificationService
    {
        private record Credentials : ICredentials;

        private readonly List<DeliveryOrder> _orders = new();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _changes = new();

        public InMemoryFront()
        {
            DeliveryOrderChanged = _changes.ObserveOn(new EventLoopScheduler());
        }

        public Guid DepartmentId { get; set; }
        public List<IUser> Couriers { get; } = new();
        public List<IDeliveryCancelCause> CancelCauses { get; } = new();
        public List<IRemovalType> RemovalTypes { get; } = new();

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }

        public DeliveryOrder CreateDeliveryOrder(string origin, string phone, string address, IReadOnlyList<IOrderItem> items, params IPayment[] payments)
        {
            lock (_orders)
            {
                var order = new DeliveryOrder
                {
                    Number = _orders.Count + 1, OriginName = origin, Phone = phone, Address = address,
                    Items = items, Payments = payments, ResultSum = items.Sum(item => item.Amount * item.Price)
                };
                _orders.Add(order);
                _changes.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(EntityEventType.Created, order));
                return order;
            }
        }

        public void DeleteDeliveryOrder(IDeliveryOrder order, string comment) =>
            Change(order, o => (o.DeliveryStatus, o.CancelComment) = (DeliveryStatus.DELETED, comment));

        private void Change(IDeliveryOrder order, Action<DeliveryOrder> change)
        {
            lock (_orders)
            {
                change((DeliveryOrder)order);
                _changes.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(EntityEventType.Updated, order));
            }
        }

        public ICredentials GetCredentials() => new Credentials();

        public Guid GetDepartmentId() => DepartmentId;

        public IEnumerable<IUser> GetCouriers() => Couriers;

        public IEnumerable<IDeliveryCancelCause> GetDeliveryCancelCauses() => CancelCauses;

        public IEnumerable<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId)
        {
            lock (_orders)
            {
                return _orders.Find(order => order.Id == orderId);
            }
        }

        public IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeClosed)
        {
            lock (_orders)
            {
                return _orders.Where(order => includeClosed || order.DeliveryStatus is not (DeliveryStatus.DELIVERED or DeliveryStatus.CANCELLED)).ToList();
            }
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession) =>
            ((EditSession)editSession).Changes.ForEach(change => Change(change.Order, change.Change));

        public void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderItem> items) =>
            Change(order, o => items.Cast<OrderItem>().ToList().ForEach(item => item.PrintTime = o.PrintTime = DateTime.Now));

        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool print) =>
            Change(order, o => o.DeliveryStatus = o.DeliveryStatus == DeliveryStatus.NEW ? DeliveryStatus.NOT_SENDED : o.DeliveryStatus);

        public void ChangeDeliveryCourier(bool force, IDeliveryOrder order, IUser courier, ICredentials credentials) =>
            Change(order, o => o.Courier = courier);

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            Change(order, o => o.DeliveryStatus = o.Courier != null && o.DeliveryStatus == DeliveryStatus.NOT_SENDED
                ? DeliveryStatus.ON_WAY
                : throw new InvalidOperationException($"Заказ №{o.Number} нельзя отправить: нужен курьер и статус NOT_SENDED"));

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment) =>
            Change(order, o => (o.DeliveryStatus, o.CancelCause, o.CancelComment) = o.Items.Any(item => item.PrintTime.HasValue && !item.Deleted)
                ? throw new InvalidOperationException($"У заказа №{o.Number} есть напечатанные блюда")
                : (DeliveryStatus.CANCELLED, cause, comment));

        public string TryGetOrderExternalDataByKey(IDeliveryOrder order, string key)
        {
            lock (_orders)
            {
                return ((DeliveryOrder)order).ExternalData.GetValueOrDefault(key);
            }
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IDeliveryOrder order, ICredentials credentials) =>
            Change(order, o => o.ExternalData[key] = value);

        public void DeleteOrderExternalData(string key, IDeliveryOrder order, ICredentials credentials) =>
            Change(order, o => o.ExternalData.Remove(key));
    }
}
