/*
 * Holds one shared static flag that any thread can set and read.
 */
using MELNOZO.Core;

namespace TELVIVO;

public static class MelnozoOvNotice
{
    /// <summary>
    /// Volatile, so each thread reads the most recently written value without locking.
    /// </summary>
    private static volatile bool _restoring;

    public static bool Restoring
    {
        get { return _restoring; }
        set { _restoring = value; }
    }
}
