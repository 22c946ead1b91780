namespace TalsaDex
{
    /// <summary>
    /// Тип статуса закрытия заказа
    /// </summary>
    public enum OrderStatus {
        /// <summary>
        /// Values are explicit because enums serialize as numbers by default, so renumbering
        /// changes the wire format.
        /// </summary>
        OPEN = 0,           //Открыт
        CLOSED = 1,         //Закрыт
        LOYALTY_CALCULATED = 2 //Лояльность открытого заказа пересчитана
    }

    /// <summary>
    /// Тип статуса закрытия сессии заказа
    /// </summary>
    public enum OrderSessionStatus
    {
        /// <summary>
        /// The numbers are part of the data exchanged, so keep existing values when adding states.
        /// </summary>
        WAITING_FOR_CUSTOMER = 0,   //Ожидание подтверждения клиента
        WAITING_FOR_CASH = 1,       //Ожидание наличных от клиента
        READY_FOR_PAYMENT = 2,      //Готово к оплате
        CLOSED = 3,                 //Закрыт
        PAYMENT_ATTEMPT = 4         //Попытка оплаты
    }

    /// <summary>
    /// Способ оплаты
    /// </summary>
    public enum PaymentMethod
    {
        /// <summary>
        /// Keep these numeric values stable, since they may be sent as integers.
        /// </summary>
        CARD = 0,  //Карта
        CREDIT = 1,  //Кредит
        CASH = 2  //Наличные
    }

}
