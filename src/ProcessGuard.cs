/*
 * Ends the current process at once through Process.Kill.
 */
using System.Diagnostics;

public static class ProcessGuard {
    public static void Kill() {
        Process.GetCurrentProcess().Kill();
    }
}
