using System;
using System.Windows.Threading;

namespace GI_Subtitles.Core.UI
{
    /// <summary>
    /// Recognises the cancellation a dispatcher operation dies with on shutdown.
    ///
    /// An operation still queued when the dispatcher shuts down is cancelled, and a caller
    /// waiting on it meets that cancellation.
    ///
    /// It is matched as the actual OperationCanceledException, never by message text.
    /// </summary>
    public static class DispatcherShutdown
    {
        /// <summary>
        /// Both conditions must hold. A cancellation before shutdown starts is treated as an
        /// ordinary failure and returns false.
        /// </summary>
        public static bool IsShutdownCancellation(Exception ex, bool hasShutdownStarted)
        {
            return hasShutdownStarted && ex is OperationCanceledException;
        }
    }
}
