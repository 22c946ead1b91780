/*
 * Plain data holder: a phone, a nullable pass id and an order reference.
 */
namespace TalsaDex 
{ 
    class BindRequest 
    { 
        public string phone { get; set; } 
        public long? passId { get; set; } 
        public string parentOrderRef { get; set; } 
    } 
} 
