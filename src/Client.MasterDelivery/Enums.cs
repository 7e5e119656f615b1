/*
 * Enumerations that the delivery client sends and reads; in JSON they travel as their member
 * names, not as numbers.
 */
namespace Client.MasterDelivery.Enums
{
    public enum StatusOrder
    {
        NEW,
        DRIVER_ASSIGNED,
        DRIVER_ARRIVED_TO_PLACE,
        FINISHED,
        CLIENT_CANCELED,
        RESTORAN_CANCELED,
        NO_PAYMENT_METHOD,
        PROBLEM
    }

    public enum CancelCode
    {
        T35136RESTORAN_CANCEL
    }

    public enum PaymentMethod
    {
        CASH,
        NOTCASH_BEFORE
    }
}
