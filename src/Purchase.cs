namespace TalsaDex
{
    public class Purchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public string parentId { get; set; }
        /// <summary>
        /// Every new Purchase gets this unit text unless the caller overwrites it.
        /// </summary>
        public string unit { get; set; } = "шт.";
    }
}
