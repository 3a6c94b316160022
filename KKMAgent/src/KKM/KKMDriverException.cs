/*
 * Exception types for fiscal-register operations. KkmDriverException keeps the numeric driver
 * error code in ErrorCode and also shows it in its message as "(code) message", e.g. code 5 gives
 * "(5) ...". AnotherCheckOpenException puts its number into the message. The other types carry
 * either a fixed message or none, so callers tell them apart by type.
 */
using System;

namespace KKMAgent.KKM
{
    public class KkmDriverException : Exception
    {
        public readonly int ErrorCode;
        public KkmDriverException(int code, string message)
            : base(String.Format("({0}) {1}", code, message))
        {
            ErrorCode = code;
        }
    }

    public class ToLongSessionException : Exception
    {
        public ToLongSessionException()
        { }
    }

    public class DeviceIsNotConnected : Exception
    {
        // ReSharper disable once LocalizableElement
        public DeviceIsNotConnected()
            :
            base("Проверьте подключение кассового оборудования или обратитесь к системному администратору")
        { }
    }
    
    public class AnotherCheckOpenException : Exception
    {
        /// <summary>
        /// The number is appended after the class name in the message and is not stored anywhere
        /// else.
        /// </summary>
        public AnotherCheckOpenException(int n)
            : base("AnotherCheckOpenException " + n)
        { }
    }

    public class InvalidPasswordException : Exception
    {
        // ReSharper disable once LocalizableElement
        public InvalidPasswordException()
            : base("Неверный пароль")
        {}
    }

    public class InvalidModeException : Exception
    {
        // ReSharper disable once LocalizableElement
        public InvalidModeException(string opertion)
            : base("Не  поддерживается  в данном  режиме устройства " + opertion)
        { }
    }

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once LocalizableElement
    public class ReturnInvaludSumException : Exception
    {
        public ReturnInvaludSumException()
            : base("Сумма возврата превышает сумму пробитых заказов")
        {}
    }

    public class InvalidCommandLengthException : Exception
    {
        /// <summary>
        /// These have no message of their own, only the default from Exception; the type alone
        /// identifies the condition.
        /// </summary>
        public InvalidCommandLengthException()
        {
        }
    }

    public class CloseReceiptInterruptedException : Exception
    {
        public CloseReceiptInterruptedException()
        {
        }
    }

    public class SessionNotOpenException : Exception
    {
        public SessionNotOpenException()
        {
        }
    }

    public class MarkingCodeValidationInProcessException : Exception
    {
        public MarkingCodeValidationInProcessException() { }
    }
}
