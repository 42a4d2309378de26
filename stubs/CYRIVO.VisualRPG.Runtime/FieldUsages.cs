// Stand-in for CYRIVO.VisualRPG.Runtime.FieldUsages: only the members Monarch.DDS uses.
using System;

namespace CYRIVO.VisualRPG.Runtime
{
    /// <summary>
    /// How a display field is used: the bits that a .wrf writes as its Dir (InputOnly | OutputOnly).
    /// </summary>
    [Flags]
    public enum FieldUsages
    {
        Indicators = 1,
        InputOnly = 2,
        OutputOnly = 4
    }
}
