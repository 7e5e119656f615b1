/*
 * A blocking JSON client for the delivery service's HTTP API. Every public call goes through Send,
 * which builds a request relative to the configured server, writes any body as JSON with enum
 * values as names, and waits for the reply. A 404 gives default(T), which is null for each result
 * type used here. Any other error status throws, and a success body is parsed into T.
 */
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net;
using System.Text;

namespace Client.MasterDelivery.Interfaces
{
    public interface IMasterDeliveryClient
    {
        string GetPlaceId(Guid departmentId);
        string CreateOrder(RequestOrderEntity order);
        StatusOrder? CheckOrderStatus(string orderId);
        ResponseOrderEntity GetOrder(string orderId);
        CourierEntity GetCourier(string orderId);
        bool CancelOrder(string orderId, CancelCode code, string comment);
    }
}

namespace Client.MasterDelivery
{
    public class MasterDeliveryClient : Interfaces.IMasterDeliveryClient
    {
        private readonly HttpClient _httpClient;

        public MasterDeliveryClient(MasterDeliveryConfig configuration)
        {
            // Trimming and then adding one slash keeps the server's own path. For a server value
            // ending in a segment such as api, the base ends in api/, so a relative orders
            // resolves under it; without the slash, orders would replace api.
            _httpClient = new HttpClient { BaseAddress = new Uri(configuration.Server.TrimEnd('/') + "/") };
        }

        public string GetPlaceId(Guid departmentId) => Send<string>(HttpMethod.Get, $"places/{departmentId}");

        public string CreateOrder(RequestOrderEntity order) => Send<string>(HttpMethod.Post, "orders", order);

        public StatusOrder? CheckOrderStatus(string orderId) => GetOrder(orderId)?.Status;

        public ResponseOrderEntity GetOrder(string orderId) => Send<ResponseOrderEntity>(HttpMethod.Get, $"orders/{orderId}");

        /// <summary>
        /// Reads the same order document as GetOrder and keeps only the fields that CourierEntity
        /// declares; Newtonsoft matches them to JSON names regardless of case.
        /// </summary>
        public CourierEntity GetCourier(string orderId) => Send<CourierEntity>(HttpMethod.Get, $"orders/{orderId}");

        public bool CancelOrder(string orderId, CancelCode code, string comment) =>
            Send<object>(HttpMethod.Post, $"orders/{orderId}/cancel", new { code, comment }) != null;

        private T Send<T>(HttpMethod method, string uri, object body = null)
        {
            using var request = new HttpRequestMessage(method, uri);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, new StringEnumConverter()), Encoding.UTF8, "application/json");
            }

            using var response = _httpClient.Send(request);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return default;
            }

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
        }
    }
}
