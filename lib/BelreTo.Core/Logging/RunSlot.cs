/*
 * Holds the current recipe slot index, reset to 0 (slot A) by Initialize.
 */
namespace BelreTo.Logging
{
    /// <summary>运行的配方号槽：每次全新运行从 A（0）开始。</summary>
    public static class RunSlot
    {
        public static int Current { get; private set; }

        public static void Initialize() => Current = 0;
    }
}
