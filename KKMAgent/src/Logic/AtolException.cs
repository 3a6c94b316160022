/*
 * Exception types for cash-register device failures and rejected operations, so callers can tell
 * them apart by type. Some pass a fixed Russian user-facing message to the base constructor, one
 * builds its message from an operation name, and the rest use the default message.
 */
using System;

namespace KKMAgent.Logic {
    public class ToLongSessionException : Exception { }

    public class DeviceIsNotConnected : Exception {
        public DeviceIsNotConnected () : base ("Проверьте подключение кассового оборудования или обратитесь к системному администратору") { }
    }

    public class AnotherCheckOpenException : Exception { }

    public class InvalidPasswordException : Exception {
        public InvalidPasswordException() : base("Неверный пароль") {

        }
    }

    public class InvalidModeException : Exception {
        /// <summary>
        /// The operation name is appended after the fixed text, so a null or empty name leaves only
        /// the fixed part.
        /// </summary>
        public InvalidModeException (string opertion) : base ("Не  поддерживается  в данном  режиме устройства " + opertion) {

        }
    }
    public class ReturnInvaludSumException : Exception {
        public ReturnInvaludSumException() : base("Сумма возврата превышает сумму пробитых заказов") {

        }
    }
    public class InvalidCommandLengthException : Exception { }
    public class CloseReceiptInterruptedException : Exception { }
    public class SessionNotOpenException : Exception { }

    public class MarkingCodeValidationInProcessException : Exception { }

}
