/*
 * Lists the three driver kinds the agent can choose between.
 */
namespace KKMAgent.KKM
{
    public enum KKMDriverType
    {
        Atol,
        ShtrihM,
        Termoprinter
    }
}
