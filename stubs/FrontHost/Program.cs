// Example host: does iikoFront's part for the plug-in. It makes the in-memory front with its reference data,
// starts the plug-in in it as iikoFront does, and takes the operator's typed commands.
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

var front = new InMemoryFront { DepartmentId = Guid.Parse("5c1e8b2a-3f4d-4e6a-9b7c-2d8e1f0a6b3c") };
front.Couriers.Add(new User("Курьер Иванов"));
front.CancelCauses.Add(new DeliveryCancelCause("Отменен службой доставки"));
front.RemovalTypes.Add(new RemovalType("Списание на склад", WriteoffType.StoreDebit));
var card = new PaymentType("Card online");
var cash = new PaymentType("Cash");
PluginContext.Operations = front;
PluginContext.Notifications = front;
var plugin = new MasterDeliveryPlugin();

Console.WriteLine("create ORIGIN card|cash PHONE ADDRESS | delete NUMBER COMMENT | list | restart | quit");
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', 5);
    try
    {
        switch (words[0])
        {
            case "create":
                var paid = words[2] == "card";
                var order = front.CreateDeliveryOrder(words[1], words[3], words[4],
                    [new OrderItem("Пицца", 1, 550), new OrderItem("Морс", 2, 120)],
                    new Payment(paid ? card : cash, paid ? PaymentStatus.Processed : PaymentStatus.New));
                Console.WriteLine($"Создан заказ №{order.Number}");
                break;
            case "delete":
                front.DeleteDeliveryOrder(front.GetDeliveryOrders(true).First(o => o.Number == int.Parse(words[1])), string.Join(' ', words[2..]));
                break;
            case "list":
                foreach (DeliveryOrder o in front.GetDeliveryOrders(true))
                {
                    Console.WriteLine($"№{o.Number} {o.OriginName} {o.DeliveryStatus}, {o.Comment}, проблема: {o.IsProblem} {o.ProblemComment}, курьер: {o.Courier?.Name}, " +
                        $"подтвержден: {o.ConfirmTime:T}, доставлен: {o.ActualDeliverTime:T}, отмена: {o.CancelCause?.Name} {o.CancelComment}\n  " +
                        string.Join(", ", o.Items.Select(i => $"{i.Name} {i.PrintTime:T}{(i.Deleted ? " удалено" : "")}")) + $"\n  {o.ExternalData.GetValueOrDefault("MasterDelivery")}");
                }
                break;
            case "restart":
                plugin.Dispose();
                plugin = new MasterDeliveryPlugin();
                break;
            case "quit":
                plugin.Dispose();
                return;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine(e.Message);
    }
}

plugin.Dispose();
