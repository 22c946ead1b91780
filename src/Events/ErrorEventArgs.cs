using System;

namespace TalsaDex.Events
{
    /// <summary>
    /// Класс определяет список аргументов события Error<see cref="ITalsaDex.Error"/>
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Исключение, вызвавшее событие
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="exception">Исключение, вызвавшее событие</param>
        public ErrorEventArgs(Exception exception)
        {
            // Stored as given and never checked, so handlers should allow for null.
            Exception = exception;
        }
    }
}
