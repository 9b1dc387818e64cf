/*
 * Helpers shared by the scanners: releasing what an asynchronous operation holds when its result
 * can no longer be ended.
 */
using System;

namespace Sysavik.NetViewer.Plugins.API
{
    public static class ScannerUtils
    {
        public static void Dispose(IAsyncResult ar)
        {
            // Called outside any try on a closing path, so a failure here is swallowed.
            try
            {
                ar.AsyncWaitHandle.Dispose();
            }
            catch
            {
            }
        }
    }
}
