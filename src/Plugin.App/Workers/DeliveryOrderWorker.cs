/*
 * Links delivery orders on the terminal to an external courier service reached through _client. A
 * newly created delivery order from a configured source is sent to the service 30 seconds after
 * creation. It is then tracked in _masterDeliveryOrders and also stored as JSON external data on
 * the order, so Initialize can reload it later. Every 30 seconds CheckOrder polls each tracked
 * order's service status and dispatches changes through _statusOrderHandlers, then
 * DeleteDeliveryOrder cancels queued deleted orders on the service. _deletedOrders is shared by
 * the notification callbacks, the timer and Initialize, and is locked on itself wherever the code
 * touches it.
 */
using Autofac;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Resto.Front.Api.Data.Orders;
using LazyCache;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Client.MasterDelivery.Models;
using Plugin.App.Extensions;
using Resto.Front.Api.Data.Security;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Serilog;
using System.Windows.Data;
using DynamicData;
using Newtonsoft.Json;

namespace Plugin.App.Workers
{
    [Precreation]
    public class DeliveryOrderWorker : IWorker, IDisposable
    {
        /// <summary>
        /// Key under which tracking info is stored in an order's external data: AddInformation
        /// writes it, RemoveInformation deletes it and Initialize reads it back.
        /// </summary>
        private const string ExternalDataKey = "MasterDelivery";
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// Tracked orders, each pairing a terminal order id with its service id and the last
        /// service status seen; CreateDeliveryOrder and Initialize add entries, and cancellation or
        /// deletion removes them.
        /// </summary>
        private readonly ObservableCollection<MasterDeliveryOrder> _masterDeliveryOrders;
        private readonly ILogger _logger;
        /// <summary>
        /// Not readonly because the configuration subscription swaps in a newly resolved client.
        /// </summary>
        private IMasterDeliveryClient _client;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IAppCache _cache;
        /// <summary>
        /// Ids of terminal orders seen as DELETED that still have to be cancelled on the service;
        /// the same object serves as the lock and as the WPF synchronization key.
        /// </summary>
        private readonly ObservableCollection<Guid> _deletedOrders = new ObservableCollection<Guid>();
        private List<string> _deliverySource;
        private List<string> _paymentTypes;
        /// <summary>
        /// Maps a service status to its reaction; a status missing from this map is only recorded
        /// by CheckOrder, with no action taken.
        /// </summary>
        private readonly Dictionary<StatusOrder, StatusOrderHandler> _statusOrderHandlers;

        public DeliveryOrderWorker(ILogger logger,
            ICredentials credentials,
            INotificationService notificationService,
            IAppCache cache,
            IOperationService operationService,
            IMasterDeliveryClient masterDeliveryClient,
            BaseConfigurationService<MasterDeliveryConfig> configurationService)
        {
            _logger = logger;
            _credentials = credentials;
            _operationService = operationService;
            _masterDeliveryOrders = new ObservableCollection<MasterDeliveryOrder>();
            _client = masterDeliveryClient;
            _cache = cache;

            // Registers the collection itself as the lock object, matching the
            // lock(_deletedOrders) blocks, so WPF bindings read it under the same lock.
            BindingOperations.EnableCollectionSynchronization(_deletedOrders, _deletedOrders);

            // Ignores configurations without a Server; for a valid one, a new client is resolved
            // from the container with the configuration passed as the "configuration" named
            // parameter.
            configurationService
                .Changed
                .Where(q => q != null && !string.IsNullOrEmpty(q.Server))
                .Subscribe(conf =>
                {
                    _client = Plugin.Sdk.Wpf.PluginContext.Container.Resolve<IMasterDeliveryClient>(new NamedParameter("configuration", conf));
                    // Null lists become empty so later Contains calls have a list to search.
                    _deliverySource = conf.DeliverySources ?? new List<string>();
                    _paymentTypes = conf.PaymentTypes ?? new List<string>();
                })
                .DisposeWith(_disposable);

            // Initial values come from the current configuration, because the Changed stream may
            // not emit before the first order arrives.
            _deliverySource = configurationService.Get().DeliverySources ?? new List<string>();
            _paymentTypes = configurationService.Get().PaymentTypes ?? new List<string>();

            _statusOrderHandlers = new Dictionary<StatusOrder, StatusOrderHandler>
            {
                {StatusOrder.DRIVER_ASSIGNED, CourierAccepted},
                {StatusOrder.CLIENT_CANCELED, OrderCanceled},
                {StatusOrder.NO_PAYMENT_METHOD, PaymentError},
                {StatusOrder.PROBLEM, ProblemOrder},
                {StatusOrder.RESTORAN_CANCELED, OrderCanceled},
                {StatusOrder.FINISHED, OrderDelivered},
                {StatusOrder.DRIVER_ARRIVED_TO_PLACE, CourierReceivedOrder}

            };

            // Created events are delayed 30 seconds before CreateDeliveryOrder, which then reloads
            // the order by id instead of using the event's entity.
            notificationService
                .DeliveryOrderChanged
                .Where(q => q.EventType == EntityEventType.Created)
                .Delay(TimeSpan.FromSeconds(30), Scheduler.CurrentThread)
                .Subscribe(CreateDeliveryOrder).DisposeWith(_disposable);

            // Any change event whose entity is DELETED queues its id; repeated events for the same
            // order add it only once because of the Any check.
            notificationService
                .DeliveryOrderChanged
                .Where(q => q.Entity.DeliveryStatus.Equals(DeliveryStatus.DELETED))
                .Subscribe(args =>
                {
                    _logger.Information($"Заказ №{args.Entity.Number}, был помечен как удаляемый");
                    lock (_deletedOrders)
                    {
                        if (!_deletedOrders.Any(q => q.Equals(args.Entity.Id)))
                        {
                            _deletedOrders.Add(args.Entity.Id);
                        }
                    }
                })
                .DisposeWith(_disposable);

            // Initialize runs on the Rx default scheduler, so the constructor returns without
            // waiting for existing orders to load.
            Observable.Start(Initialize);

            // Each tick polls statuses first, so an order that CheckOrder finds deleted is queued
            // and handled by DeleteDeliveryOrder in the same tick.
            Observable
                .Interval(TimeSpan.FromSeconds(30))
                .Subscribe(_ =>
                {
                    CheckOrder();
                    DeleteDeliveryOrder();
                })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Orders that already have a PrintTime are skipped. Otherwise the courier's name and phone
        /// go into the comment through SendOrderToKitchen, which runs asynchronously, so its
        /// failures never reach CheckOrder.
        /// </summary>
        private void CourierAccepted(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            if (order.PrintTime.HasValue)
            {
                return;
            }

            var courierInfo = _client.GetCourier(orderInfo.MasterDeliveryId);
            SendOrderToKitchen(orderInfo.IikoDeliveryOrderId,
                $"На заказ назначен курьер {courierInfo.CourierName}, тел: {courierInfo.PhoneNumber}");
        }

        /// <summary>
        /// Prepares the order for sending, then waits 5 seconds and reloads it so the status check
        /// sees the result of that change. If the order is still NOT_SENDED, it sets the cached
        /// courier, waits, reloads and sends it. The courier is logged in both cases.
        /// </summary>
        private void CourierReceivedOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            _operationService.PrepareDeliveryForSending(_credentials, order, false);
            Thread.Sleep(TimeSpan.FromSeconds(5));
            order = _operationService.GetDeliveryOrderById(order.Id);
            var courierInfo = _client.GetCourier(orderInfo.MasterDeliveryId);
            if (order.DeliveryStatus == DeliveryStatus.NOT_SENDED)
            {
                _operationService.ChangeDeliveryCourier(true, order,
                    _operationService.GetCourier(_cache), _credentials);
                Thread.Sleep(TimeSpan.FromSeconds(5));
                order = _operationService.GetDeliveryOrderById(order.Id);
                _operationService.SendDelivery(_credentials, order);
            }

            _logger?.Information("Заказ №{0} был отправлен клиенту.\r\nКурьер - {1}\r\nТелефон - {2}",
                order.Number, courierInfo.CourierName, courierInfo.PhoneNumber);
        }

        /// <summary>
        /// Marks the order as a problem with the service's CancelReason as the comment, then logs
        /// the payment failure.
        /// </summary>
        private void PaymentError(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            var exchangeInfo = _client.GetOrder(orderInfo.MasterDeliveryId);
            OrderMarkProblem(exchangeInfo.CancelReason, order);
            _logger?.Information("Заказ {0} был помечен проблемным из-за проблем с оплатой", order.Number);
        }

        /// <summary>
        /// Same as PaymentError but without its log line.
        /// </summary>
        private void ProblemOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            var exchangeInfo = _client.GetOrder(orderInfo.MasterDeliveryId);
            OrderMarkProblem(exchangeInfo.CancelReason, order);
        }

        /// <summary>
        /// An order with any processed payment is only marked as a problem, with the reason
        /// prefixed. Otherwise its printed, undeleted items are removed without write-off and the
        /// order is cancelled with the service's reason. Any failure marks the order as a problem
        /// instead. In every path the tracking data is cleared and the entry dropped.
        /// </summary>
        private void OrderCanceled(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            ResponseOrderEntity exchangeInfo = null;
            try
            {
                exchangeInfo = _client.GetOrder(orderInfo.MasterDeliveryId);
                if (order.Payments.Any(q => q.Status == PaymentStatus.Processed))
                {
                    OrderMarkProblem($"ЗАКАЗ ОТМЕНЕН: {exchangeInfo.CancelReason}", order);
                }
                else
                {
                    var items = order.Items.Where(q => q.PrintTime.HasValue && !q.Deleted).ToList();

                    if (items.Count > 0)
                    {
                        var editSession = PluginContext.Operations.CreateEditSession();
                        // Last throws if no active removal type uses StoreDebit; that exception
                        // lands in the catch below and marks the order as a problem.
                        var writeOff =
                            PluginContext.Operations.GetActiveRemovalTypes()
                                .Last(rt => rt.WriteoffType.Equals(WriteoffType.StoreDebit));
                        editSession.DeletePrintedOrderItems(exchangeInfo.CancelReason,
                            WriteoffOptions.WithoutWriteoff(writeOff), order, items);
                        PluginContext.Operations.SubmitChanges(_credentials, editSession);
                        // Reloads after submitting so CancelNewDelivery gets the order as it is
                        // after the item removal.
                        order = PluginContext.Operations.GetDeliveryOrderById(order.Id);
                    }

                    _operationService.CancelNewDelivery(_credentials, order,
                        _operationService.GetCancelCause(_cache), exchangeInfo.CancelReason);
                }

                _logger?.Information(
                    "Заказ {0} был отменен - {1}", order.Number, exchangeInfo.CancelReason);
            }
            catch (Exception e)
            {
                _logger?.Error(e, "При отмене заказа №{0} произошел сбой: {1}", order.Number, e.Message);
                // The service's reason is used only when GetOrder succeeded before the failure;
                // otherwise a fixed manual-cancel message is written.
                OrderMarkProblem(exchangeInfo?.CancelReason ?? "Необходимо отменить заказ вручную", order);
            }

            // Runs even after a failure, so the order leaves tracking and CheckOrder does not run
            // this handler for it again.
            Observable.Start(() => { RemoveInformation(orderInfo.IikoDeliveryOrderId); });
            _masterDeliveryOrders.Remove(orderInfo);
        }

        /// <summary>
        /// Only orders currently ON_WAY are marked delivered with the current time; CheckOrder
        /// still records FINISHED for other orders, so they are not retried.
        /// </summary>
        private void OrderDelivered(MasterDeliveryOrder orderInfo, IDeliveryOrder order)
        {
            if (order.DeliveryStatus == DeliveryStatus.ON_WAY)
            {
                var editSession = _operationService.CreateEditSession();
                editSession.SetDeliveryDelivered(order);
                editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, order);
                _operationService.SubmitChanges(_credentials, editSession);
                _logger?.Information("Заказ {0} был доставлен", order.Number);
            }
        }

        /// <summary>
        /// Returns true when the id may leave the deletion queue. For a tracked order it calls
        /// CancelOrder and returns true whatever that call returns, dropping tracking only when the
        /// call returns true. An untracked order returns true only if its status is DELETED, after
        /// clearing its data. Other exceptions return false, so the id is retried next tick.
        /// </summary>
        private bool DeleteDeliveryOrder(Guid orderId)
        {
            var order = _operationService.GetDeliveryOrderById(orderId);
            try
            {
                // Throws ArgumentException on purpose so an untracked order goes to the first
                // catch block.
                var orderInfo = _masterDeliveryOrders
                                   .FirstOrDefault(q => q.IikoDeliveryOrderId.Equals(order.Id)) ??
                               throw new ArgumentException($"Удаляемый заказ №{order.Number} не был найден в списке обрабатываемых службой заказах");
                // Uses a fixed fallback text when the terminal order has no cancel comment.
                if (_client.CancelOrder(orderInfo.MasterDeliveryId, CancelCode.T35136RESTORAN_CANCEL, order.CancelComment ?? "Unknown cancel comment"))
                {
                    _masterDeliveryOrders.Remove(orderInfo);
                    Observable.Start(() => { RemoveInformation(orderInfo.IikoDeliveryOrderId); });
                }

                return true;
            }
            catch (ArgumentException)
            {
                if (order.DeliveryStatus.Equals(DeliveryStatus.DELETED))
                {
                    Observable.Start(() => { RemoveInformation(order.Id); });
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger?.Error(e, "{0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Collects the successful ids and removes them after the loop, since changing an
        /// ObservableCollection during its own foreach throws. The lock is held across the service
        /// calls.
        /// </summary>
        private void DeleteDeliveryOrder()
        {
            var ordersCanBeDeleted = new List<Guid>();

            lock (_deletedOrders)
            {
                if (_deletedOrders.Any())
                {
                    foreach (var order in _deletedOrders)
                    {
                        if (DeleteDeliveryOrder(order))
                        {
                            ordersCanBeDeleted.Add(order);
                        }
                    }
                }

                // The DynamicData Remove extension removes every listed id; an empty list leaves
                // the queue unchanged.
                _deletedOrders.Remove(ordersCanBeDeleted);
            }
        }

        /// <summary>
        /// Iterates over a ToList snapshot because handlers such as OrderCanceled remove entries
        /// from _masterDeliveryOrders during the loop. An exception in one order is logged and the
        /// loop moves on to the next.
        /// </summary>
        private void CheckOrder()
        {
            if (_masterDeliveryOrders.Count > 0)
            {
                foreach (var masterDeliveryOrder in _masterDeliveryOrders.ToList())
                {
                    try
                    {
                        // A missing terminal order throws here and is logged by the catch, and its
                        // entry stays tracked.
                        var order = _operationService.GetDeliveryOrderById(masterDeliveryOrder.IikoDeliveryOrderId) ??
                                    throw new ArgumentException($"Не удалось найти в системе закза с id - {masterDeliveryOrder.IikoDeliveryOrderId}");

                        // A deleted order is queued for DeleteDeliveryOrder instead of having its
                        // status polled.
                        if (order.DeliveryStatus.Equals(DeliveryStatus.DELETED))
                        {
                            lock (_deletedOrders)
                            {
                                if (!_deletedOrders.Any(q => q.Equals(order.Id)))
                                {
                                    _deletedOrders.Add(order.Id);
                                }
                            }

                            continue;
                        }
                        var orderStatus = _client.CheckOrderStatus(masterDeliveryOrder.MasterDeliveryId) ??
                                          throw new ArgumentException(
                                              $"Не удалось получить статус для заказа от службы МД:\r\rIiko - {masterDeliveryOrder.IikoDeliveryOrderId}\r\nMaster Delivery - {masterDeliveryOrder.MasterDeliveryId}");

                        // Example: stored NEW and service DRIVER_ASSIGNED runs CourierAccepted and
                        // stores DRIVER_ASSIGNED; on the next tick the values match and the order
                        // is skipped.
                        if (masterDeliveryOrder.MasterDeliveryStatus == orderStatus)
                        {
                            continue;
                        }

                        if (_statusOrderHandlers.TryGetValue(orderStatus, out var handler))
                        {
                            handler(masterDeliveryOrder, order);
                        }

                        // Set only after the handler returns, so a handler that throws runs again
                        // on the next poll.
                        masterDeliveryOrder.MasterDeliveryStatus = orderStatus;
                    }
                    catch (Exception e)
                    {
                        _logger?.Error(e, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in the background: it reloads the order, sets the comment and confirm time,
        /// submits, then prints the cooking items. The rethrown exception goes into the observable
        /// that Observable.Start returns, which nothing here subscribes to, so the caller never
        /// sees it.
        /// </summary>
        private void SendOrderToKitchen(Guid orderId, string comment)
        {
            Observable
            .Start(() =>
            {
                try
                {
                    var deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(orderId) ??
                                        throw new ArgumentNullException("confirmOrder",
                                            $"не удалось найти заказ {orderId}");
                    var editSession = PluginContext.Operations.CreateEditSession();
                    editSession.ChangeDeliveryComment(comment, deliveryOrder);
                    editSession.ChangeDeliveryConfirmTime(DateTime.Now, deliveryOrder);
                    PluginContext.Operations.SubmitChanges(_credentials, editSession);
                    PluginContext.Operations.PrintOrderItems(_credentials, deliveryOrder,
                        deliveryOrder.GetOrderCookingItems());
                    _logger?.Information($"Заказ {deliveryOrder.Number} был передан на кухню");
                }
                catch (Exception e)
                {
                    _logger?.Warning(e, "При попытке отправить заказ на кухню произошел сбой: {ExMessage}", e.Message);
                    throw;
                }
            });
        }

        /// <summary>
        /// Handles a newly created delivery order.
        /// </summary>
        private void CreateDeliveryOrder(EntityChangedEventArgs<IDeliveryOrder> args)
        {
            IDeliveryOrder order = null;
            try
            {
                order = _operationService.GetDeliveryOrderById(args.Entity.Id) ??
                        throw new ArgumentNullException("order",
                            $"Не удалось получить заказ доставки с ID {args.Entity.Id}");

                _logger.Information($"На терминале был создан заказ №{order.Number} от доставки {order.OriginName}");

                lock (_deletedOrders)
                {
                    // Skips orders already queued for deletion and orders whose origin is not in
                    // the configured sources, compared case-insensitively in the current culture.
                    if (_deletedOrders.Any(q => q.Equals(args.Entity.Id)) ||
                        !_deliverySource.Contains(order.OriginName, StringComparer.CurrentCultureIgnoreCase))
                    {
                        return;
                    }
                }

                var mDOrder = order.ToMDOrder();

                // Payment type names are matched case-sensitively against the configured list; one
                // match is enough to mark the order as paid in advance by non-cash.
                if (order.Payments.Any(payment => _paymentTypes.Contains(payment.Type.Name)))
                {
                    mDOrder.Delivery.PaymentMethod = PaymentMethod.NOTCASH_BEFORE;
                }

                // The service's place id is looked up from the terminal's department; null aborts
                // creation and marks the order as a problem.
                mDOrder.PlaceId = _client.GetPlaceId(_operationService.GetDepartmentId()) ??
                                  throw new ArgumentNullException("PlaceId", "Не удалось получить ID ресторана в Master Delivery");

                var newOrderId = _client.CreateOrder(mDOrder) ??
                                   throw new ArgumentNullException("newOrderId",
                                       "Не удалось получить ID для нового заказа доставки от службы Master Delivery");

                var masterDeliveryOrderInfo = new MasterDeliveryOrder
                {
                    MasterDeliveryId = newOrderId,
                    IikoDeliveryOrderId = order.Id,
                    MasterDeliveryStatus = StatusOrder.NEW
                };

                // Tracking starts in memory before the external data is written, so polling covers
                // the order even if AddInformation fails.
                _masterDeliveryOrders.Add(masterDeliveryOrderInfo);

                Observable.Start(() => { AddInformation(masterDeliveryOrderInfo.IikoDeliveryOrderId, masterDeliveryOrderInfo); });

                _logger?.Information(
                    "Заказ {0} был передан в службу Master Delivery \r\n {1}",
                    order.Number, masterDeliveryOrderInfo.ToJson(Formatting.Indented));
            }
            catch (Exception e)
            {
                // Only orders that were loaded can be marked, so a failed reload is just logged.
                if (order != null)
                {
                    OrderMarkProblem(e.Message, order);
                }
                _logger?.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Sets the problem comment and problem flag in one edit session; a null order does
        /// nothing.
        /// </summary>
        private void OrderMarkProblem(string comment, IDeliveryOrder order)
        {
            if (order != null)
            {
                var editSession = _operationService.CreateEditSession();
                editSession.ChangeDeliveryProblemComment(comment, order);
                editSession.ChangeDeliveryProblemStatus(true, order);
                _operationService.SubmitChanges(_credentials, editSession);
                _logger?.Information("Заказ {0} был помечен проблемным по причине - {1}", order.Number, comment);
            }
        }

        /// <summary>
        /// Starts a task that reads stored tracking JSON from each returned delivery order,
        /// restores those entries and queues the ones already DELETED. A per-order failure is
        /// logged and skips only that order. The log line runs right after the task starts.
        /// </summary>
        private void Initialize()
        {
            Task.Factory.StartNew(() =>
            {
                var orders = _operationService.GetDeliveryOrders(false);
                foreach (var order in orders)
                {
                    try
                    {
                        var info = _operationService.TryGetOrderExternalDataByKey(order, ExternalDataKey);
                        if (!string.IsNullOrEmpty(info))
                        {
                            var masterDeliveryOrder = info.GetObjectFromJson<MasterDeliveryOrder>();
                            _masterDeliveryOrders.Add(masterDeliveryOrder);
                            if (order.DeliveryStatus.Equals(DeliveryStatus.DELETED))
                            {
                                lock (_deletedOrders)
                                {
                                    _deletedOrders.Add(order.Id);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                }
            });

            _logger.Information("Initialize MD worker, load {0} order", _masterDeliveryOrders.Count);
        }

        /// <summary>
        /// Writes the data as indented JSON under ExternalDataKey. Polly's Retry(20) allows up to
        /// 21 attempts and logs each retry with its number. If the order cannot be found or every
        /// attempt fails, the error is logged and not rethrown.
        /// </summary>
        private void AddInformation(Guid orderId, object data)
        {
            try
            {
                var retryCount = 20;
                var order = _operationService.GetDeliveryOrderById(orderId) ??
                            throw new ArgumentNullException("order", $"Не удалось получить заказ доставки с ID {orderId}");
                Policy
                    .Handle<Exception>()
                    .Retry(retryCount, (ex, i, context) => _logger.Information($"[{i}/{retryCount}] Попытка записи информации к заказу №{order.Number}"))
                    .Execute(() => _operationService.AddOrderExternalData(ExternalDataKey, data.ToJson(Formatting.Indented), false, order, _credentials));
            }
            catch (Exception e)
            {
                _logger.Error(e, "При попытке добавить информацию к заказу {0}, произошел сбой: {1}", orderId, e.Message);
            }
        }

        /// <summary>
        /// Deletes the stored data only if reading it returns non-null. The read is inside the
        /// retried block, so it repeats on each attempt. The retry and error handling match
        /// AddInformation.
        /// </summary>
        private void RemoveInformation(Guid orderId)
        {
            try
            {
                var retryCount = 20;
                var order = _operationService.GetDeliveryOrderById(orderId) ??
                    throw new ArgumentNullException("order", $"Не удалось получить заказ доставки с ID {orderId}");
                Policy
                    .Handle<Exception>()
                    .Retry(retryCount, (ex, i, context) => _logger.Information($"[{i}/{retryCount}] Попытка удалить информацию у заказа №{order.Number}"))
                    .Execute(() =>
                    {
                        if (_operationService.TryGetOrderExternalDataByKey(order, ExternalDataKey) != null)
                        {
                            _operationService.DeleteOrderExternalData(ExternalDataKey, order, _credentials);
                        }
                    });
            }
            catch (Exception e)
            {
                _logger.Error(e, "При попытке удалить информацию у заказа {0}, произошел сбой: {1}", orderId, e.Message);
            }
        }

        /// <summary>
        /// Disposes the configuration, notification and timer subscriptions collected in
        /// _disposable.
        /// </summary>
        public void Dispose()
        {
            _disposable?.Dispose();
        }

        /// <summary>
        /// Handler signature: the tracking entry and the freshly loaded terminal order it refers
        /// to.
        /// </summary>
        private delegate void StatusOrderHandler(MasterDeliveryOrder orderInfo, IDeliveryOrder order);
    }
}
