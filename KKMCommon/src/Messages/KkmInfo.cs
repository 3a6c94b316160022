/*
 * Holds version information of a KKM: firmware, configuration and Atol strings plus a numeric Ffd
 * version.
 */
namespace KKMCommon.Messages
{
    public class KkmInfo
    {
        public string FirmwareVersion { get; set; }
        public string ConfigurationVersion { get; set; }
        public uint FfdVersion { get; set; }
        public string AtolVersion { get; set; }
    }
}
