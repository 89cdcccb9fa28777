/*
 * Breaks into the debugger only when one is attached, otherwise does nothing.
 */
using System.Diagnostics;

namespace Garvivo.Processing.DebugCode;

public static class DebugBreak {
    public static void TryBreak() {
        if (Debugger.IsAttached) {
            Debugger.Break();
        }
    }
}
