// Stand-in for Microsoft.Win32.SystemEvents off Windows, where the package throws
// PlatformNotSupportedException: the gateway compiles this file in its place there.
// Its TimeChanged event is never raised.
using System;

namespace Microsoft.Win32
{
    internal static class SystemEvents
    {
        public static event EventHandler TimeChanged
        {
            add { }
            remove { }
        }
    }
}
