// Stand-in for the Master Delivery courier service: a minimal-API server on 127.0.0.1 that keeps its orders in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace MasterDelivery
{
    public static class MasterDeliveryServer
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            var orders = new ConcurrentDictionary<string, JsonObject>();

            IResult Change(string id, JsonObject change)
            {
                if (!orders.TryGetValue(id, out var order))
                {
                    return Results.NotFound();
                }

                lock (order)
                {
                    foreach (var (key, value) in change)
                    {
                        order[key] = value?.DeepClone();
                    }

                    return Results.Ok(order.DeepClone());
                }
            }

            app.MapGet("/places/{departmentId}", (string departmentId) =>
                app.Configuration[$"Places:{departmentId}"] is { } placeId ? Results.Ok(placeId) : Results.NotFound());
            app.MapGet("/orders", () => orders.Values.Select(order => { lock (order) return order.DeepClone(); }));
            app.MapGet("/orders/{id}", (string id) => Change(id, new JsonObject()));
            app.MapPost("/orders", (JsonObject order) =>
            {
                var id = Guid.NewGuid().ToString("N");
                orders[id] = new JsonObject { ["id"] = id, ["status"] = "NEW", ["order"] = order };
                return Results.Ok(id);
            });
            app.MapPost("/orders/{id}/cancel", (string id, JsonObject cancel) =>
                Change(id, new JsonObject { ["status"] = "RESTORAN_CANCELED", ["cancelReason"] = cancel["comment"]?.DeepClone() }));
            // the service's operator: {"status": ..., "courierName": ..., "phoneNumber": ..., "cancelReason": ...}
            app.MapPost("/orders/{id}/status", Change);
            return app;
        }
    }
}
