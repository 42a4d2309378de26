// Stand-in for CYRIVO.VisualRPG.Runtime.OpenAccessDspF: Monarch.DDS only hands it on, so it has no members.
namespace CYRIVO.VisualRPG.Runtime
{
    /// <summary>
    /// The Open Access display file handler that a caller hands to WingsRecordFormat.GetWrfDoc.
    /// </summary>
    public class OpenAccessDspF
    {
    }
}
