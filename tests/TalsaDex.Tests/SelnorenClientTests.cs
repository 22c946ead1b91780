/*
 * Integration tests run each SelnorenClient call against a loyalty service on localhost at the
 * configured port. Each test checks the success result and how the call reports failure: a thrown
 * Exception carrying the error text, a null result with an out message, a false, or a FAIL status.
 * NewOrder builds orders, PosOrder creates them through the POS path, and PaidOrderId sends them
 * already paid and closed. Every order gets a fresh MerchantOrderId, but customer balances and the
 * stored order list are shared across tests. Client routes the client's log messages into log,
 * which Heartbeats and the close test inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using TalsaDex;
using Xunit;

namespace TalsaDex.Tests
{
    /// <summary>
    /// Each call of SelnorenClient against the stand-in service (stubs/), which test.sh starts.
    /// </summary>
    public class SelnorenClientTests
    {
        /// <summary>
        /// Reads the same port variable, with the same default, as the example program.
        /// </summary>
        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("LOYALTY_STUB_PORT") ?? "5443");
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Fixed customers known to the service, two looked up by phone and one by the value passed
        /// as the first lookup argument. Some calls prefix the phone with +, others pass the bare
        /// number, and both forms resolve the same customer.
        /// </summary>
        const string AnnaPhone = "79990001122", IvanPass = "100200301", OlgaPhone = "79990005566";
        /// <summary>
        /// The logging callback adds to this list while the test thread sleeps, so every read and
        /// write takes the lock.
        /// </summary>
        readonly List<string> log = new List<string>();

        /// <summary>
        /// HeartbeatIsSentUntilDispose lowers heartbeat to 1. host lets a test point a client at a
        /// name that cannot resolve.
        /// </summary>
        SelnorenClient Client(int heartbeat = 60, string token = "test-token", string host = "localhost")
        {
            return new SelnorenClient(host, Port, (message, source) => { lock (log) log.Add(source + ": " + message); },
                token, "merchant-1", "store-1", "cash-1", heartbeat, "1.2.3");
        }

        /// <summary>
        /// Each amount becomes one purchase with quantity 1 at that price, so the order total is
        /// the sum of the amounts. Passing no amounts gives an order with no purchases, which the
        /// server rejects.
        /// </summary>
        static Order NewOrder(params decimal[] amounts)
        {
            var order = new Order { MerchantOrderId = Guid.NewGuid().ToString() };
            foreach (var amount in amounts)
                order.Purchases.Add(new Purchase { Name = "item", Quantity = 1, Price = amount, Amount = amount });
            return order;
        }

        /// <summary>
        /// parentOrderRef groups orders for the multi-order calls, and a null parent leaves the
        /// order on its own.
        /// </summary>
        static Order PosOrder(SelnorenClient client, Guid? parent, params decimal[] amounts)
        {
            var order = NewOrder(amounts);
            order.parentOrderRef = parent?.ToString();
            return client.CreateOrder(order, Timeout, true);
        }

        /// <summary>
        /// SendOrder stores the order paid and closed. The returned MerchantOrderId is what
        /// ReverseOrder, DeleteOrder and Refund then take as the order id.
        /// </summary>
        static string PaidOrderId(SelnorenClient client, decimal amount)
        {
            var order = NewOrder(amount);
            client.SendOrder(order);
            return order.MerchantOrderId;
        }

        /// <summary>
        /// Counts only successful heartbeat responses, which the client logs under the source
        /// OnRefreshTimeout.
        /// </summary>
        int Heartbeats()
        {
            lock (log) return log.Count(l => l.StartsWith("OnRefreshTimeout: Response: ") && l.Contains("OK"));
        }

        [Fact]
        public void HeartbeatIsSentUntilDispose()
        {
            // With a 1-second interval, the 3-second sleep should produce at least two successful
            // heartbeats.
            var client = Client(heartbeat: 1);
            Thread.Sleep(3000);
            client.Dispose();
            Assert.True(Heartbeats() >= 2);
            // The pause lets a heartbeat already in flight at Dispose finish logging before the
            // baseline is taken. After that the count must stay the same for another 2 seconds.
            Thread.Sleep(1500);
            var afterDispose = Heartbeats();
            Thread.Sleep(2000);
            Assert.Equal(afterDispose, Heartbeats());
        }

        [Fact]
        public void CreateOrderReturnsServerOrderOrThrowsTheErrorBody()
        {
            using (var client = Client())
            {
                var order = NewOrder(100m);
                // With false, the result is a separate object built from the server's reply,
                // carrying a server Id and status OPEN.
                var created = client.CreateOrder(order, Timeout, false);
                Assert.NotSame(order, created);
                Assert.False(string.IsNullOrEmpty(created.Id));
                Assert.Equal(order.MerchantOrderId, created.MerchantOrderId);
                Assert.Equal(OrderStatus.OPEN, created.OrderStatus);

                // An order with no purchases makes the call throw, and the thrown message contains
                // the server's error text.
                var error = Assert.Throws<Exception>(() => client.CreateOrder(NewOrder(), Timeout, false));
                Assert.Contains("order has no purchases", error.Message);
            }
        }

        [Fact]
        public void CreatePosOrderSetsIdOnCallersOrder()
        {
            using (var client = Client())
            {
                var order = NewOrder(10m);
                // With true, the same instance comes back with Id filled in, whether or not the
                // fourth argument is set.
                Assert.Same(order, client.CreateOrder(order, Timeout, true));
                Assert.False(string.IsNullOrEmpty(order.Id));
                var other = NewOrder(20m);
                Assert.Same(other, client.CreateOrder(other, Timeout, true, true));
                Assert.NotEqual(order.Id, other.Id);
            }
        }

        [Fact]
        public void PosCreateClassifiesDnsFailureOnlyWhenAsked()
        {
            using (var client = Client(host: "loyalty.invalid"))
            {
                // A .invalid name never resolves. Only when the fourth argument is true is the
                // resulting WebException wrapped in PosCreateDnsNotSentException. Without it, the
                // WebException with NameResolutionFailure escapes unwrapped.
                var classified = Assert.Throws<PosCreateDnsNotSentException>(() => client.CreateOrder(NewOrder(10m), Timeout, true, true));
                Assert.IsType<WebException>(classified.InnerException);
                var raw = Assert.Throws<WebException>(() => client.CreateOrder(NewOrder(10m), Timeout, true));
                Assert.Equal(WebExceptionStatus.NameResolutionFailure, raw.Status);
            }
        }

        [Fact]
        public void SendOrderStoresItClosedAndPaid()
        {
            using (var client = Client())
            {
                var order = NewOrder(70m, 30.5m);
                client.SendOrder(order);
                var stored = client.GetOrders().Single(o => o.MerchantOrderId == order.MerchantOrderId);
                Assert.Equal(OrderStatus.CLOSED, stored.OrderStatus);
                // The two purchases, 70 + 30.5, are recorded as 100.5 paid.
                Assert.Equal(100.5m, stored.paid);
                Assert.Equal(stored.MerchantOrderId, client.GetOrder(stored.Id).MerchantOrderId);
            }
        }

        [Fact]
        public void SendAnonimusOrderComputesDiscountFromPurchases()
        {
            using (var client = Client())
            {
                var result = client.SendAnonimusOrder(NewOrder(100m, 23.45m));
                // 5% of 123.45 gives discountOriginal 6.1725, which rounds to 6.17, so total is
                // 123.45 - 6.17 = 117.28. The whole discount sits on a single line with programId
                // 1.
                Assert.Equal(123.45m, result.totalBeforeCalc);
                Assert.Equal(6.1725m, result.discountCalcResult.discountOriginal);
                Assert.Equal(6.17m, result.discountCalcResult.discount);
                Assert.Equal(117.28m, result.total);
                var line = Assert.Single(result.discountCalcResult.lines);
                Assert.Equal(6.17m, line.discount);
                Assert.Equal(1, line.programId);
            }
        }

        [Fact]
        public void QrIsStoredAndReadBackButNullWithoutToken()
        {
            var value = "qr-" + Guid.NewGuid();
            using (var client = Client())
            {
                client.UpdateQr(value);
                Assert.Equal(value, client.GetQr());
            }
            using (var client = Client(token: ""))
                Assert.Null(client.GetQr());
        }

        [Fact]
        public void GetOrdersListsEveryStoredOrder()
        {
            using (var client = Client())
            {
                var first = client.CreateOrder(NewOrder(5m), Timeout, false);
                var second = client.CreateOrder(NewOrder(6m), Timeout, false);
                // Other tests also store orders, so the check is that both ids are present, not
                // that the list matches exactly.
                var ids = client.GetOrders().Select(o => o.Id).ToList();
                Assert.Contains(first.Id, ids);
                Assert.Contains(second.Id, ids);
            }
        }

        [Fact]
        public void GetOrderReadsOrderAndHandlesUnknownId()
        {
            using (var client = Client())
            {
                var created = client.CreateOrder(NewOrder(12m), Timeout, false);
                Assert.Equal(created.MerchantOrderId, client.GetOrder(created.Id).MerchantOrderId);

                var error = Assert.Throws<Exception>(() => client.GetOrder("no-such-order"));
                Assert.Contains("unknown order", error.Message);
                // Passing false turns the unknown-id exception into a null result.
                Assert.Null(client.GetOrder("no-such-order", false));
            }
        }

        [Fact]
        public void UpdateChangesTheStoredOrder()
        {
            using (var client = Client())
            {
                var order = client.CreateOrder(NewOrder(40m), Timeout, false);
                order.MerchantCashier = "Second cashier";
                order.TableNumber = 7;
                client.Update(order);
                var stored = client.GetOrder(order.Id);
                Assert.Equal("Second cashier", stored.MerchantCashier);
                Assert.Equal(7, stored.TableNumber);
                Assert.Contains("unknown order", Assert.Throws<Exception>(() => client.Update(new Order { Id = "no-such-order" })).Message);
            }
        }

        [Fact]
        public void ReverseOrderSucceedsOnceAndFailsWhenAlreadyReversed()
        {
            using (var client = Client())
            {
                var id = PaidOrderId(client, 80m);
                // A repeated reversal is reported through status, FAIL the second time, while an
                // unknown id throws.
                Assert.Equal("OK", client.ReverseOrder(id, 0m).status);
                Assert.Equal("FAIL", client.ReverseOrder(id, 0m).status);
                Assert.Contains("unknown order", Assert.Throws<Exception>(() => client.ReverseOrder("no-such-order", 0m)).Message);
            }
        }

        [Fact]
        public void DeleteOrderIsTrueOnceThenFalse()
        {
            using (var client = Client())
            {
                var id = PaidOrderId(client, 15m);
                // DeleteOrder reports whether anything was removed, so a second call on the same
                // id is false.
                Assert.True(client.DeleteOrder(id));
                Assert.False(client.DeleteOrder(id));
            }
        }

        [Fact]
        public void RefundUpToWhatWasPaid()
        {
            using (var client = Client())
            {
                var id = PaidOrderId(client, 50m);
                Assert.Equal("OK", client.Refund(id, 20m).status);
                // After refunding 20 of the 50 paid, only 30 remains. So 30.01 comes back as FAIL
                // with a description instead of an exception.
                var exceeded = client.Refund(id, 30.01m);
                Assert.Equal("FAIL", exceeded.status);
                Assert.Equal("refund exceeds paid amount", exceeded.description);
            }
        }

        [Fact]
        public void FiscalCheckOrderPrintIsTrueForKnownOrderOnly()
        {
            using (var client = Client())
            {
                var order = client.CreateOrder(NewOrder(9m), Timeout, false);
                Assert.True(client.FiscalCheckOrderPrint(order.Id, out var error));
                Assert.Null(error);
                // Failure is reported as false, while the error value is checked only on the
                // success path.
                Assert.False(client.FiscalCheckOrderPrint("no-such-order", out error));
            }
        }

        [Fact]
        public void CloseOrderClosesOnceAndTreatsAlreadyClosedAsDone()
        {
            using (var client = Client())
            {
                var order = client.CreateOrder(NewOrder(60m), Timeout, false);
                Assert.True(client.CloseOrder(order.Id, 60m));
                var stored = client.GetOrder(order.Id);
                Assert.Equal(OrderStatus.CLOSED, stored.OrderStatus);
                Assert.Equal(60m, stored.paid);
                // A second close still returns true and logs that the order was already closed;
                // only an unknown id gives false.
                Assert.True(client.CloseOrder(order.Id, 60m));
                Assert.Contains(log, l => l.Contains("Order already closed"));
                Assert.False(client.CloseOrder("no-such-order", 1m));
            }
        }

        [Fact]
        public void BindCustomerReturnsPointsOrExplainsWhy()
        {
            using (var client = Client())
            {
                var order = PosOrder(client, null, 100m);
                // The balance is read just before binding because other tests change it, and a
                // bound order offers the whole balance as availablePoints.
                var balance = client.GetCustomerInfo(null, "+" + AnnaPhone, out _).balance;
                var bound = client.BindCustomer(order.Id, null, "+" + AnnaPhone, null, out var message);
                Assert.Null(message);
                Assert.Equal(order.Id, bound.id);
                Assert.Equal(order.MerchantOrderId, bound.externalId);
                Assert.Equal(balance, bound.pointCalcResult.availablePoints);

                // An unregistered phone and an identifier that fails to parse both give null with
                // the reason in message. The parse failure's message names FormatException.
                Assert.Null(client.BindCustomer(order.Id, null, "70000000000", null, out message));
                Assert.Contains("не зарегистрирован", message);
                Assert.Null(client.BindCustomer(order.Id, "12ab", null, null, out message));
                Assert.Contains("FormatException", message);
            }
        }

        [Fact]
        public void GetCustomerMultiBindingsBindsEveryOrderOfTheParent()
        {
            using (var client = Client())
            {
                var parent = Guid.NewGuid();
                var first = PosOrder(client, parent, 10m);
                var second = PosOrder(client, parent, 20m);
                var bindings = client.GetCustomerMultiBindings(IvanPass, null, parent, out var message);
                Assert.Null(message);
                // The bindings list the parent's orders in the order they were created, each with
                // points available.
                Assert.Equal(new[] { first.Id, second.Id }, bindings.orders.Select(o => o.id));
                Assert.All(bindings.orders, o => Assert.True(o.pointCalcResult.availablePoints > 0));
            }
        }

        [Fact]
        public void SetWriteOffAmountLowersTotalWithinBalance()
        {
            using (var client = Client())
            {
                // Writing off 25 points on a 200 order leaves totalOriginal 200, total 175 and
                // pointCalcResult.total 25.
                var order = PosOrder(client, null, 200m);
                client.BindCustomer(order.Id, null, OlgaPhone, null, out _);
                var result = client.SetWriteOffAmount(order.Id, 25, out var message);
                Assert.Null(message);
                Assert.Equal(200, result.totalOriginal);
                Assert.Equal(175, result.total);
                Assert.Equal(25, result.pointCalcResult.total);

                // A write-off beyond the customer's balance returns null with a not-enough-points
                // message instead of throwing.
                Assert.Null(client.SetWriteOffAmount(order.Id, 1000000, out message));
                Assert.Contains("not enough points", message);
            }
        }

        [Fact]
        public void LoyaltyMultiCalculationsSpreadsPointsOverOrders()
        {
            using (var client = Client())
            {
                var parent = Guid.NewGuid();
                PosOrder(client, parent, 30m);
                PosOrder(client, parent, 50m);
                client.GetCustomerMultiBindings(null, OlgaPhone, parent, out _);
                var result = client.LoyaltyMultiCalculations(parent.ToString(), 40, out var message);
                Assert.Null(message);
                // The 40 points first cover the 30 order completely, leaving its total at 0. The
                // remaining 10 go to the 50 order, leaving 40.
                Assert.Equal(new[] { 30, 10 }, result.orders.Select(o => o.pointCalcResult.total));
                Assert.Equal(new[] { 0.0, 40.0 }, result.orders.Select(o => o.total));
            }
        }

        [Fact]
        public void MarkClosedTakesWrittenOffPointsFromBalance()
        {
            using (var client = Client())
            {
                var order = PosOrder(client, null, 120m);
                client.BindCustomer(order.Id, null, AnnaPhone, null, out _);
                client.SetWriteOffAmount(order.Id, 20, out _);
                var before = client.GetCustomerInfo(null, AnnaPhone, out _).balance;
                string message;
                // A client whose host cannot resolve reports the failure through message without
                // throwing. The balance check below shows this attempt deducted nothing.
                using (var offline = Client(host: "loyalty.invalid"))
                    offline.MarkClosed(100m, order.Id, out message);
                Assert.NotNull(message);
                // Closing through the reachable client deducts exactly the 20 written-off points
                // from the balance read before.
                client.MarkClosed(100m, order.Id, out message);
                Assert.Null(message);
                Assert.Equal(before - 20, client.GetCustomerInfo(null, AnnaPhone, out _).balance);
            }
        }

        [Fact]
        public void GetCustomerInfoReadsProfileOrExplainsWhy()
        {
            using (var client = Client())
            {
                // The first argument finds the customer without a phone, and the profile returns
                // the phone without a leading +.
                var info = client.GetCustomerInfo(IvanPass, null, out var message);
                Assert.Null(message);
                Assert.Equal("Ivan Sidorov", info.name);
                Assert.Equal("79990003344", info.phone);
                Assert.Equal("Olga Smirnova", client.GetCustomerInfo(null, "+" + OlgaPhone, out message).name);

                // An unregistered phone gives a null profile, with the reason carried in message.
                Assert.Null(client.GetCustomerInfo(null, "70000000000", out message));
                Assert.Contains("не зарегистрирован", message);
            }
        }
    }
}
