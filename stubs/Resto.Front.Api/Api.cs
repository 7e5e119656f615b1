// Stand-in for iikoFront's plug-in API (Resto.Front.Api): only the members that the plug-in calls.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
    }

    public interface IOperationService
    {
        ICredentials GetCredentials();
        Guid GetDepartmentId();
        IEnumerable<IUser> GetCouriers();
        IEnumerable<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IEnumerable<IRemovalType> GetActiveRemovalTypes();
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeClosed);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderItem> items);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool print);
        void ChangeDeliveryCourier(bool force, IDeliveryOrder order, IUser courier, ICredentials credentials);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment);
        string TryGetOrderExternalDataByKey(IDeliveryOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IDeliveryOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IDeliveryOrder order, ICredentials credentials);
    }
}
