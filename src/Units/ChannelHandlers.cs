/*
 * Channel callbacks for completion and cancellation, plus a bool-returning break condition check.
 */
using JetBrains.Annotations;

namespace Units {
    public delegate void ChannelCompletedHandler();
    [CanBeNull]
    public delegate void ChannelCanceledHandler();
    public delegate bool ChannelBreakConditionHandler();
}
