/*
 * Modifier keys as bit flags, combined with |; Control together with Shift gives 5.
 */
using System;

namespace Calvavio.ErcBasics.Types
{
    [Flags]
    public enum QuickControlKeyModifiers
    {
        None = 0,
        Control = 1 << 0,
        Alt = 1 << 1,
        Shift = 1 << 2,
        Windows = 1 << 3,
    }
}
