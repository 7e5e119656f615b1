/*
 * End-to-end tests of the plug-in. FrontFixture builds one in-memory front and one local
 * MasterDeliveryServer per test class, points the settings file at that server and starts the
 * plug-in, and every test shares all three. Tests act only from outside: they create or delete
 * orders on the front, post statuses to the server's status endpoint, and poll until the front or
 * the server shows the effect. Because state is shared, tests that restart the plug-in leave a
 * running one behind, and the test that swaps servers restores the settings file when it ends.
 */
using MasterDelivery;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using System.Text;
using Xunit;

namespace Plugin.App.Tests
{
    public class FrontFixture : IDisposable
    {
        /// <summary>
        /// The file BaseConfigurationService reads for MasterDeliveryConfig, when that type's
        /// assembly lies in the test's base directory. It must already exist, because UseServer
        /// edits it and does not create it.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "MasterDeliveryConfig.json");

        /// <summary>
        /// The order here matters. Reference data and PluginContext must be set, and the settings
        /// file must name the server, before the plug-in's constructor resolves its workers.
        /// </summary>
        public FrontFixture()
        {
            Front.Couriers.Add(new User("Курьер Иванов"));
            Front.CancelCauses.Add(new DeliveryCancelCause("Отменен службой доставки"));
            Front.RemovalTypes.Add(new RemovalType("Списание на склад", WriteoffType.StoreDebit));
            PluginContext.Operations = Front;
            PluginContext.Notifications = Front;
            // ASP.NET Core's command-line syntax makes this the configuration key
            // Places:{department id}, which the server's places route looks up. GetPlaceId for
            // this front's department therefore returns place-1.
            Server = StartServer($"--Places:{Front.DepartmentId}=place-1");
            UseServer(Server);
            FrontPlugin = new MasterDeliveryPlugin();
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Front already exists when the
        /// constructor fills it.
        /// </summary>
        public InMemoryFront Front { get; } = new InMemoryFront { DepartmentId = Guid.NewGuid() };
        public WebApplication Server { get; }
        public IFrontPlugin FrontPlugin { get; set; }

        public static WebApplication StartServer(params string[] args)
        {
            // Port 0 lets the system pick a free port; after start, Urls gives the address
            // actually bound, which the tests then use.
            var server = MasterDeliveryServer.Create([.. args, "--urls", "http://127.0.0.1:0"]);
            server.StartAsync().Wait();
            return server;
        }

        public static void UseServer(WebApplication server, bool withDeliverySources = true)
        {
            // Read, modify and write keeps whatever other settings the file holds and changes only
            // Server and DeliverySources. The write also fires the file watcher of any running
            // BaseConfigurationService.
            var settings = JObject.Parse(File.ReadAllText(SettingsPath));
            settings["Server"] = server.Urls.First();
            // Passing false writes JSON null, so settings read afterwards have DeliverySources
            // null.
            settings["DeliverySources"] = withDeliverySources ? new JArray("Site") : null;
            File.WriteAllText(SettingsPath, settings.ToString());
        }

        public void Dispose()
        {
            FrontPlugin.Dispose();
            Server.StopAsync().Wait();
        }
    }

    public class DeliveryOrderWorkerTests : IClassFixture<FrontFixture>
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly FrontFixture _fixture;
        private readonly string _server;

        public DeliveryOrderWorkerTests(FrontFixture fixture)
        {
            _fixture = fixture;
            _server = fixture.Server.Urls.First();
        }

        /// <summary>
        /// Every order has the same two items, so InMemoryFront sets ResultSum to 1×550 + 2×120 =
        /// 790. The paid flag picks both the payment type (Card online, processed, or Cash, new)
        /// and the payment method the service is expected to receive.
        /// </summary>
        private DeliveryOrder Create(string origin, bool paid) =>
            _fixture.Front.CreateDeliveryOrder(origin, "+79991234567", "ул. Ленина, 1",
                [new OrderItem("Пицца", 1, 550), new OrderItem("Морс", 2, 120)],
                new Payment(new PaymentType(paid ? "Card online" : "Cash"), paid ? PaymentStatus.Processed : PaymentStatus.New));

        /// <summary>
        /// Polls every 500 ms for up to two minutes and fails the test through Assert.True once the
        /// deadline passes. The condition is checked before the deadline, so a condition that turns
        /// true at the last poll still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var timeout = DateTime.Now.AddMinutes(2);
            while (!condition())
            {
                Assert.True(DateTime.Now < timeout, "Время ожидания истекло");
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Waits for the plug-in to write the order's MasterDelivery external data, then reads from
        /// that JSON the id the server returned on create.
        /// </summary>
        private static string SentId(DeliveryOrder order)
        {
            WaitFor(() => order.ExternalData.ContainsKey("MasterDelivery"));
            return (string)JObject.Parse(order.ExternalData["MasterDelivery"])["MasterDeliveryId"];
        }

        /// <summary>
        /// The server answers this route with a copy of its stored order: id, status, the posted
        /// body under order, and any fields set later.
        /// </summary>
        private JToken ServerOrder(string id) => JToken.Parse(Http.GetStringAsync($"{_server}/orders/{id}").Result);

        /// <summary>
        /// The server copies each field of the change onto its stored order. For example, {status:
        /// FINISHED} changes only status; an unknown id gives 404 and fails the test.
        /// </summary>
        private void SetStatus(string id, object change) =>
            Http.PostAsync($"{_server}/orders/{id}/status", new StringContent(JsonConvert.SerializeObject(change), Encoding.UTF8, "application/json"))
                .Result.EnsureSuccessStatusCode();

        [Fact]
        public void CreatedOrders_FromDeliverySources_AreSentWithPlaceAndPaymentMethod()
        {
            var paid = Create("Site", true);
            var other = Create("Phone", false);
            // The settings list only Site as a source, so expecting the lower-case site order to
            // be sent means the source match must ignore case. Phone matches no source.
            var cash = Create("site", false);

            Assert.Equal("NOTCASH_BEFORE", (string)ServerOrder(SentId(paid))["order"]["Delivery"]["PaymentMethod"]);
            var sent = ServerOrder(SentId(cash))["order"];
            Assert.Equal("CASH", (string)sent["Delivery"]["PaymentMethod"]);
            Assert.Equal("place-1", (string)sent["PlaceId"]);
            // Checks from both sides that the Phone order was never sent: it has no external data
            // and no problem mark, and no server order carries its number.
            Assert.Empty(other.ExternalData);
            Assert.False(other.IsProblem);
            Assert.DoesNotContain(JArray.Parse(Http.GetStringAsync($"{_server}/orders").Result), order => (int)order["order"]["Number"] == other.Number);
        }

        [Fact]
        public void CourierStatuses_PrintSendAndDeliverTheOrder_AlsoAfterPluginRestart()
        {
            var order = Create("Site", false);
            var id = SentId(order);
            // A courier assignment is expected to print every item, set the confirm time and write
            // the courier's name and phone into the order comment.
            SetStatus(id, new { status = "DRIVER_ASSIGNED", courierName = "Сергей", phoneNumber = "+79161112233" });
            WaitFor(() => order.PrintTime.HasValue);
            Assert.Equal("На заказ назначен курьер Сергей, тел: +79161112233", order.Comment);
            Assert.NotNull(order.ConfirmTime);
            Assert.All(order.Items, item => Assert.NotNull(item.PrintTime));

            // Restarting mid-order: the new plug-in must pick up the order from what the front
            // holds and keep following its statuses.
            _fixture.FrontPlugin.Dispose();
            _fixture.FrontPlugin = new MasterDeliveryPlugin();
            SetStatus(id, new { status = "DRIVER_ARRIVED_TO_PLACE" });
            WaitFor(() => order.DeliveryStatus == DeliveryStatus.ON_WAY);
            // The front's own first courier is assigned, not the courier name the service sent.
            Assert.Equal("Курьер Иванов", order.Courier.Name);

            SetStatus(id, new { status = "FINISHED" });
            WaitFor(() => order.DeliveryStatus == DeliveryStatus.DELIVERED);
            Assert.NotNull(order.ActualDeliverTime);
        }

        [Fact]
        public void ProblemAndCancelStatuses_MarkTheOrderProblemOrCancelIt()
        {
            var paid = Create("Site", true);
            var unpaid = Create("Site", false);
            var paidId = SentId(paid);
            var unpaidId = SentId(unpaid);
            SetStatus(paidId, new { status = "PROBLEM", cancelReason = "Не найден адрес" });
            SetStatus(unpaidId, new { status = "DRIVER_ASSIGNED" });
            // The unpaid order gets printed items from DRIVER_ASSIGNED.
            // InMemoryFront.CancelNewDelivery refuses an order with printed, undeleted items, so
            // the later cancel works only after those items are deleted, which the asserts below
            // check.
            WaitFor(() => paid.ProblemComment == "Не найден адрес" && unpaid.PrintTime.HasValue);
            Assert.True(paid.IsProblem);

            SetStatus(paidId, new { status = "NO_PAYMENT_METHOD", cancelReason = "Оплата не прошла" });
            SetStatus(unpaidId, new { status = "CLIENT_CANCELED", cancelReason = "Клиент передумал" });
            // Removed external data marks that the plug-in stopped following the cancelled order;
            // the paid order only has its problem comment replaced.
            WaitFor(() => paid.ProblemComment == "Оплата не прошла" && unpaid.ExternalData.Count == 0);
            Assert.Equal(DeliveryStatus.CANCELLED, unpaid.DeliveryStatus);
            Assert.All(unpaid.Items, item => Assert.True(item.Deleted));
            Assert.Equal("Отменен службой доставки", unpaid.CancelCause.Name);
            Assert.Equal("Клиент передумал", unpaid.CancelComment);

            SetStatus(paidId, new { status = "CLIENT_CANCELED", cancelReason = "Нет курьеров" });
            WaitFor(() => paid.ProblemComment == "ЗАКАЗ ОТМЕНЕН: Нет курьеров");
            // A client cancel on the paid order does not cancel it in the front: it stays NEW and
            // its problem comment gets the cancel prefix.
            Assert.Equal(DeliveryStatus.NEW, paid.DeliveryStatus);
        }

        [Fact]
        public void DeletedOrder_IsCancelledInMasterDeliveryWithTheDeleteComment_AlsoWhilePluginStopped()
        {
            var order = Create("Site", false);
            var offline = Create("Site", false);
            var id = SentId(order);
            var offlineId = SentId(offline);
            _fixture.FrontPlugin.Dispose();
            // This order is deleted while no plug-in runs, so the next plug-in must notice the
            // deletion from the order's state, not from a change event.
            _fixture.Front.DeleteDeliveryOrder(offline, "Дубль");
            _fixture.FrontPlugin = new MasterDeliveryPlugin();
            _fixture.Front.DeleteDeliveryOrder(order, "Гость не отвечает");
            WaitFor(() => order.ExternalData.Count + offline.ExternalData.Count == 0);
            // The server sets RESTORAN_CANCELED on any cancel call and stores the posted comment
            // as cancelReason, so these asserts show the cancel was sent with the delete comment.
            Assert.Equal("RESTORAN_CANCELED", (string)ServerOrder(offlineId)["status"]);
            Assert.Equal("RESTORAN_CANCELED", (string)ServerOrder(id)["status"]);
            Assert.Equal("Гость не отвечает", (string)ServerOrder(id)["cancelReason"]);
        }

        [Fact]
        public void NewServerInSettings_TakesTheNextOrder_AndItsUnservedRestaurantMarksTheOrderProblem_AndStartWithoutSourcesSkipsIt()
        {
            // This server has no Places configuration, so the place lookup gives 404 and the
            // client returns null for it.
            var server = FrontFixture.StartServer();
            try
            {
                FrontFixture.UseServer(server);
                // Gives a running plug-in time to see the settings change, which
                // BaseConfigurationService reports only 500 ms after the last file event.
                Thread.Sleep(3000);
                var order = Create("Site", false);
                WaitFor(() => order.IsProblem);
                Assert.StartsWith("Не удалось получить ID ресторана в Master Delivery", order.ProblemComment);

                _fixture.FrontPlugin.Dispose();
                // Restores the fixture's server but with DeliverySources null, and only then
                // starts a new plug-in, so it starts without sources.
                FrontFixture.UseServer(_fixture.Server, false);
                _fixture.FrontPlugin = new MasterDeliveryPlugin();
                var skipped = Create("Site", false);
                Thread.Sleep(35000);
                Assert.False(skipped.IsProblem);
            }
            finally
            {
                // Runs even on failure, because later tests share the fixture and need the file to
                // name its server with the Site source again.
                FrontFixture.UseServer(_fixture.Server);
                Thread.Sleep(3000);
                server.StopAsync().Wait();
            }
        }
    }
}
