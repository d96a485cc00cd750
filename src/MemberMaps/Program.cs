using System;

namespace MemberMaps
{
    internal static class Program
    {
        // JourneyMap tiles lie deep inside launcher profiles; let .NET Framework open paths past MAX_PATH.
        internal static void EnableLongPaths()
        {
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        }
    }
}
