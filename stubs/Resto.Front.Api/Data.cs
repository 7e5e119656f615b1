// Stand-in for iikoFront's plug-in API (Resto.Front.Api.Data): the front's entities that the plug-in reads, and the in-memory front's records of them.
using Resto.Front.Api.Data.Brd;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated }

    public record EntityChangedEventArgs<T>(EntityEventType EventType, T Entity);
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum WriteoffType { None, StoreDebit }

    public interface IUser
    {
        string Name { get; }
    }

    public interface IDeliveryCancelCause
    {
        string Name { get; }
    }

    public interface IPaymentType
    {
        string Name { get; }
    }

    public interface IRemovalType
    {
        string Name { get; }
        WriteoffType WriteoffType { get; }
    }

    public record User(string Name) : IUser;

    public record DeliveryCancelCause(string Name) : IDeliveryCancelCause;

    public record PaymentType(string Name) : IPaymentType;

    public record RemovalType(string Name, WriteoffType WriteoffType) : IRemovalType;
}

namespace Resto.Front.Api.Data.Orders
{
    public enum DeliveryStatus { NEW, NOT_SENDED, ON_WAY, DELIVERED, CANCELLED, DELETED }

    public enum PaymentStatus { New, Processed }

    public interface IPayment
    {
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
    }

    public interface IOrderItem
    {
        string Name { get; }
        decimal Amount { get; }
        decimal Price { get; }
        DateTime? PrintTime { get; }
        bool Deleted { get; }
    }

    public interface IDeliveryOrder
    {
        Guid Id { get; }
        int Number { get; }
        string OriginName { get; }
        string Phone { get; }
        string Address { get; }
        string Comment { get; }
        decimal ResultSum { get; }
        DeliveryStatus DeliveryStatus { get; }
        DateTime? PrintTime { get; }
        string CancelComment { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPayment> Payments { get; }
    }

    public record Payment(IPaymentType Type, PaymentStatus Status) : IPayment;

    public record OrderItem(string Name, decimal Amount, decimal Price) : IOrderItem
    {
        public DateTime? PrintTime { get; set; }
        public bool Deleted { get; set; }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public string OriginName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Comment { get; set; }
        public decimal ResultSum { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? PrintTime { get; set; }
        public string CancelComment { get; set; }
        public IDeliveryCancelCause CancelCause { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; }
        public IReadOnlyList<IPayment> Payments { get; set; }
        public bool IsProblem { get; set; }
        public string ProblemComment { get; set; }
        public IUser Courier { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new();
    }
}
