// Stand-in for the Arcus card terminal library (ARCCOMLib, COM objects activated by ProgID), written
// from the agent's calls. Compile-only: Mono cannot activate COM, so the Arcus terminal cannot run here.
namespace ARCCOMLib
{
    public interface ISAPacketObj
    {
        string Amount { get; set; }
        int OperationCode { get; set; }
        string CurrencyCode { get; set; }
        string ResponseCodeHost { get; }
        string ReferenceNumber { get; }
        string Hash { get; }
        string Slip { get; }
        string TextResponse { get; }
    }

    public interface SAPacketObj : ISAPacketObj
    {
    }

    public interface IPCPOSTConnectorObj
    {
        int Exchange(ref SAPacketObj request, ref SAPacketObj response, int timeout);
    }
}
