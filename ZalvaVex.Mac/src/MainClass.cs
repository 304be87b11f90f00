/*
 * Starts the Cocoa app: initializes AppKit, then runs its event loop.
 */
using AppKit;

namespace ZalvaVex.Mac
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
