/*
 * Runs one point-of-sale order from start to finish against the loyalty service on localhost. It
 * reads the customer's profile, creates an order, binds the customer by phone, writes off points,
 * marks the order closed and reads the balance again. Each client call reports failure by
 * returning null and filling the out message. Each later step uses the order.Id that CreateOrder
 * set.
 */
using System;
using TalsaDex;

namespace Example
{
    /// <summary>
    /// A POS order for a customer of the stand-in service (bash stubs/run.sh): bind, write off
    /// points, mark closed, and the customer's balance before and after.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // LOYALTY_STUB_PORT overrides the default port 5443, and a non-numeric value makes
            // int.Parse throw.
            var port = int.Parse(Environment.GetEnvironmentVariable("LOYALTY_STUB_PORT") ?? "5443");
            const string phone = "+79990001122";
            // The empty callback discards the client's log messages, and 30 sits in the slot the
            // tests name heartbeat.
            using (var client = new SelnorenClient("localhost", port, (message, source) => { }, "example-token",
                "merchant-1", "store-1", "cash-1", 30, "1.0.0"))
            {
                string message;
                var before = client.GetCustomerInfo(null, phone, out message);
                // Only a failed profile read exits with 1; later failures are printed and the run
                // still returns 0.
                if (before == null)
                {
                    Console.WriteLine("Customer profile failed: " + message);
                    return 1;
                }
                Console.WriteLine($"Customer: {before.name}, {before.phone}, balance {before.balance}");

                var order = new Order { MerchantOrderId = Guid.NewGuid().ToString() };
                order.Purchases.Add(new Purchase { Name = "Coffee", Quantity = 2, Price = 150m, Amount = 300m });
                order.Purchases.Add(new Purchase { Name = "Croissant", Quantity = 1, Price = 120m, Amount = 120m });
                // With true, CreateOrder fills in Id on this same order object, and the later
                // calls read it from there.
                client.CreateOrder(order, TimeSpan.FromSeconds(10), true);
                Console.WriteLine($"Order {order.Id} ({order.MerchantOrderId}), 2 purchases, 420.00");

                var bound = client.BindCustomer(order.Id, null, phone, null, out message);
                Console.WriteLine(bound != null
                    ? $"Bound: {bound.pointCalcResult.availablePoints} points available, total {bound.total}"
                    : "Bind failed: " + message);

                var writeOff = client.SetWriteOffAmount(order.Id, 50, out message);
                Console.WriteLine(writeOff != null
                    ? $"Written off: {writeOff.pointCalcResult.total} points, total {writeOff.totalOriginal} -> {writeOff.total}"
                    : "Write-off failed: " + message);

                // Closes for the total after the write-off, or for the full 300 + 120 = 420 when
                // the write-off failed.
                client.MarkClosed(writeOff != null ? (decimal)writeOff.total : 420m, order.Id, out message);
                Console.WriteLine("Marked closed: " + (message ?? "OK"));

                var after = client.GetCustomerInfo(null, phone, out message);
                // If the second read failed, after is null, so the new balance and the difference
                // both print empty.
                Console.WriteLine($"Balance: {before.balance} -> {after?.balance} (dropped by {before.balance - after?.balance})");
            }
            return 0;
        }
    }
}
