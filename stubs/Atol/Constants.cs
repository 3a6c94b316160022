// Stand-in for the constants of the ATOL Driver 10 (Atol.Drivers10.Fptr), only those that the agent
// names; written from its callers. LIBFPTR_PARAM_SCALE and LIBFPTR_DT_FONT_INFO follow the numbers the
// agent passes for them (65685 and 47); the other numbers are this stand-in's own.
namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Only the constants the agent names are declared here, while the ATOL driver's Constants
    /// class defines many more, so code that names any other constant will not compile against this
    /// stub.
    /// </summary>
    public static class Constants
    {
        public const string LIBFPTR_SETTING_MODEL = "Model";
        public const string LIBFPTR_SETTING_PORT = "Port";
        public const string LIBFPTR_SETTING_IPADDRESS = "IPAddress";
        public const string LIBFPTR_SETTING_IPPORT = "IPPort";
        public const string LIBFPTR_SETTING_OFD_CHANNEL = "OfdChannel";

        public const int LIBFPTR_MODEL_ATOL_AUTO = 500;
        public const int LIBFPTR_PORT_USB = 1;
        public const int LIBFPTR_PORT_TCPIP = 2;

        public const int LIBFPTR_ERROR_CONNECTION_DISABLED = 1;
        public const int LIBFPTR_ERROR_NO_CONNECTION = 2;
        public const int LIBFPTR_ERROR_PORT_BUSY = 3;
        public const int LIBFPTR_ERROR_PORT_NOT_AVAILABLE = 4;

        public const int LIBFPTR_PARAM_TEXT = 65536;
        public const int LIBFPTR_PARAM_ALIGNMENT = 65537;
        public const int LIBFPTR_PARAM_FONT = 65538;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_WIDTH = 65539;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT = 65540;
        public const int LIBFPTR_PARAM_TEXT_WRAP = 65541;
        public const int LIBFPTR_PARAM_BARCODE = 65542;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 65543;
        public const int LIBFPTR_PARAM_DATA_TYPE = 65544;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65545;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 65546;
        public const int LIBFPTR_PARAM_RECEIPT_SUM = 65547;
        public const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65548;
        public const int LIBFPTR_PARAM_RECEIPT_NUMBER = 65549;
        public const int LIBFPTR_PARAM_RECEIPT_LINE_LENGTH = 65550;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 65551;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65552;
        public const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 65553;
        public const int LIBFPTR_PARAM_FISCAL_SIGN = 65554;
        public const int LIBFPTR_PARAM_DATE_TIME = 65555;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 65556;
        public const int LIBFPTR_PARAM_UNIT_TYPE = 65557;
        public const int LIBFPTR_PARAM_UNIT_VERSION = 65558;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 65559;
        public const int LIBFPTR_PARAM_PRICE = 65560;
        public const int LIBFPTR_PARAM_QUANTITY = 65561;
        public const int LIBFPTR_PARAM_TAX_TYPE = 65562;
        public const int LIBFPTR_PARAM_TAX_SUM = 65563;
        public const int LIBFPTR_PARAM_SUM = 65564;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 65565;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 65566;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 65567;
        public const int LIBFPTR_PARAM_REPORT_ELECTRONICALLY = 65568;
        public const int LIBFPTR_PARAM_CUT_TYPE = 65569;
        public const int LIBFPTR_PARAM_FILENAME = 65570;
        public const int LIBFPTR_PARAM_PICTURE_NUMBER = 65571;
        public const int LIBFPTR_PARAM_SETTING_ID = 65572;
        public const int LIBFPTR_PARAM_SETTING_VALUE = 65573;
        public const int LIBFPTR_PARAM_TAG_VALUE = 65574;
        public const int LIBFPTR_PARAM_SCALE = 65685;

        public const int LIBFPTR_ALIGNMENT_LEFT = 0;
        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_ALIGNMENT_RIGHT = 2;
        public const int LIBFPTR_TW_WORDS = 1;
        public const int LIBFPTR_BT_QR = 11;

        public const int LIBFPTR_DT_STATUS = 0;
        public const int LIBFPTR_DT_RECEIPT_STATE = 3;
        public const int LIBFPTR_DT_SERIAL_NUMBER = 4;
        public const int LIBFPTR_DT_UNIT_VERSION = 8;
        public const int LIBFPTR_DT_FONT_INFO = 47;
        public const int LIBFPTR_UT_FIRMWARE = 0;
        public const int LIBFPTR_UT_CONFIGURATION = 1;

        public const int LIBFPTR_FNDT_REG_INFO = 1;
        public const int LIBFPTR_FNDT_FN_INFO = 2;
        public const int LIBFPTR_FNDT_LAST_RECEIPT = 3;
        public const int LIBFPTR_FNDT_SHIFT = 4;

        public const int LIBFPTR_RT_CLOSED = 0;
        public const int LIBFPTR_RT_SELL = 1;
        public const int LIBFPTR_RT_SELL_RETURN = 2;
        public const int LIBFPTR_RT_SELL_CORRECTION = 7;
        public const int LIBFPTR_RT_BUY_CORRECTION = 9;

        public const int LIBFPTR_RT_X = 2;
        public const int LIBFPTR_RT_CLOSE_SHIFT = 0;
        public const int LIBFPTR_RT_FN_DOC_BY_NUMBER = 12;

        public const int LIBFPTR_PT_CASH = 0;
        public const int LIBFPTR_PT_ELECTRONICALLY = 1;
        public const int LIBFPTR_TAX_NO = 6;
    }
}
