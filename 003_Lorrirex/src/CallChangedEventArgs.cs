/*
 * Event data that pairs a call session with the kind of change it went through.
 */
namespace Lorrirex;

public sealed class CallChangedEventArgs : EventArgs
{
    public CallChangedEventArgs(CallSession session, CallChangeType changeType)
    {
        // A null session throws here, so handlers can read Session without checking for null.
        Session = session ?? throw new ArgumentNullException(nameof(session));
        ChangeType = changeType;
    }

    public CallSession Session { get; }

    public CallChangeType ChangeType { get; }
}
