namespace KKMAgent
{
    /// <summary>
    /// The card terminal chosen in the settings (PaymentDeviceType).
    /// </summary>
    public enum PaymentDeviceType
    {
        Sberbank,
        Arcus,
        Inpass
    }
}
