using KKMAgent.KKM;
using KKMCommon.Messages;

namespace KKMAgent.Logic
{
    /// <summary>
    /// Layout helpers over a driver's text output. GetDriver exposes the underlying IKKMDriver so
    /// callers can reach operations this interface does not wrap. Default argument values declared
    /// here apply only to calls made through an ITextPrinter reference. A call made through the
    /// implementing class uses that class's own defaults, so the two should stay in step.
    /// </summary>
    public interface ITextPrinter
    {
        /// <summary>
        /// Логика работы с драйвером ККМ (ШТРИХ, Атол), который печатает текст
        /// </summary>

        IKKMDriver GetDriver();

        /// <summary>
        /// открывает чек для задачи печати
        /// </summary>
        /// <param name="task"></param>
        void OpenCheck(KkmPrint task);

        /// <summary>
        /// Takes the same KkmPrint task as OpenCheck, so each opened check is closed with the task
        /// it was opened for.
        /// </summary>
        void CloseCheck(KkmPrint task);

        /// <summary>
        /// печать строки с позиционированием правого и левого края
        /// как бухгалтерские отчеты
        /// </summary>
        /// <param name="legth"></param>
        /// <param name="right"></param>
        /// <param name="spades"></param>
        void PrintLeftAndRigth(string legth, string right, bool spades = false);

        /// <summary>
        /// Отправляет на печать строку
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="align"></param>
        /// <param name="bold"></param>
        void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false);

        /// <summary>
        /// Заполняет строку символом
        /// </summary>
        /// <param name="ch"></param>
        void FillChar(char ch);

        /// <summary>
        /// Печатает текст крупным шрифтом
        /// </summary>
        /// <param name="text"></param>
        /// <param name="align"></param>
        void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left);


        /// <summary>
        /// Отправляет на печать строку по левому и правому краю
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        void PrintLargeTextLeftAndRight(string left, string right);

        /// <summary>
        /// Печатает три колонки крупным шрифтом
        /// </summary>
        /// <param name="a_left"></param>
        /// <param name="a_center"></param>
        /// <param name="a_right"></param>
        void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right);

        /// <summary>
        /// Печатает три колонки с фиксированной шириной, первая колонка крупным шрифтом
        /// </summary>
        /// <param name="a_left"></param>
        /// <param name="a_center"></param>
        /// <param name="a_right"></param>
        /// <param name="a_bold"></param>
        void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false);

        /// <summary>
        /// Печатает три колонки обычным шрифтом с фиксированной шириной
        /// </summary>
        /// <param name="a_left"></param>
        /// <param name="a_center"></param>
        /// <param name="a_right"></param>
        /// <param name="a_bold"></param>
        void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false);

        /// <summary>
        /// Печатает QR-код
        /// </summary>
        /// <param name="qr"></param>
        void PrintQrCode(string qr);
    }
}
