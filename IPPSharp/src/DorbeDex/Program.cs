using System;

namespace DorbeDex
{
    internal static class Program
    {
        /// <summary>
        /// STAThread puts the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            return DorbeDexApp.PlatformIndependentMain(args);
        }
    }
}
