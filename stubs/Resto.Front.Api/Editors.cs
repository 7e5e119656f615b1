// Stand-in for iikoFront's plug-in API (Resto.Front.Api.Editors, .Helpers, .Extensions), with the in-memory front's edit session.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Helpers;

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void ChangeDeliveryComment(string comment, IDeliveryOrder order);
        void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder order);
        void ChangeDeliveryProblemComment(string comment, IDeliveryOrder order);
        void ChangeDeliveryProblemStatus(bool isProblem, IDeliveryOrder order);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IDeliveryOrder order, IEnumerable<IOrderItem> items);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public class EditSession : IEditSession
    {
        public List<(IDeliveryOrder Order, Action<DeliveryOrder> Change)> Changes { get; } = new();

        private void Add(IDeliveryOrder order, Action<DeliveryOrder> change) => Changes.Add((order, change));

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order) => Add(order, o => o.Comment = comment);

        public void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder order) => Add(order, o => o.ConfirmTime = confirmTime);

        public void ChangeDeliveryProblemComment(string comment, IDeliveryOrder order) => Add(order, o => o.ProblemComment = comment);

        public void ChangeDeliveryProblemStatus(bool isProblem, IDeliveryOrder order) => Add(order, o => o.IsProblem = isProblem);

        public void SetDeliveryDelivered(IDeliveryOrder order) => Add(order, o => o.DeliveryStatus = DeliveryStatus.DELIVERED);

        public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order) => Add(order, o => o.ActualDeliverTime = actualDeliverTime);

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IDeliveryOrder order, IEnumerable<IOrderItem> items) =>
            Add(order, o => items.Cast<OrderItem>().ToList().ForEach(item => item.Deleted = true));
    }
}

namespace Resto.Front.Api.Helpers
{
    public class WriteoffOptions
    {
        public IRemovalType RemovalType { get; private init; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions { RemovalType = removalType };
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class DeliveryOrderExtensions
    {
        public static List<IOrderItem> GetOrderCookingItems(this IDeliveryOrder order) =>
            order.Items.Where(item => !item.PrintTime.HasValue && !item.Deleted).ToList();
    }
}
