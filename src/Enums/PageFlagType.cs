/*
 * Bit flags that disable page buttons; 1 | 4 disables Prev and Close.
 */
using System;

namespace DalvaNex.Client.Enums
{
    [Flags]
    public enum PageFlagType
    {
        PrevButtonDisabled = 1,
        NextButtonDisabled = 2,
        CloseButtonDisabled = 4,
    }
}
