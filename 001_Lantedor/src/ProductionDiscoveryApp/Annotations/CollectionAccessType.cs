/*
 * Bit flags; UpdatedContent (6) includes the ModifyExistingContent bit (2).
 */
using System;

namespace ProductionDiscoveryApp.Annotations
{
    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = 6
    }
}
