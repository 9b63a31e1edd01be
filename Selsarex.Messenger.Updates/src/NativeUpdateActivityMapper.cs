namespace Selsarex.Messenger.Updates;

/// <summary>Pure mapping of already-read call states to priority activity.</summary>
public static class NativeUpdateActivityMapper
{
    /// <summary>
    /// Any null input, out-of-range count or unrecognised state yields unknown (default) rather
    /// than guessing idle. Calls, states and transfers are each capped at 128.
    /// </summary>
    public static NativeUpdateActivity Read(IEnumerable<string>? callStates,bool rtcHostOpen,int activeTransfers)
    {
        // An open RTC host counts as one call.
        if(callStates==null || activeTransfers<0 || activeTransfers>128)return default;
        int calls=rtcHostOpen?1:0;int inspected=0;
        foreach(string state in callStates)
        {
            // Bound the number of inspected states.
            if(++inspected>128)return default;
            // States still in progress count as calls; terminal states are ignored.
            bool active=state is "creating" or "checking" or "ringing" or "accepted" or "ending";
            if(active)calls++;
            else if(!(state is "rejected" or "ended" or "missed" or "expired" or "revoked" or "failed"))return default;
        }
        return calls>128?default:new NativeUpdateActivity(true,calls,activeTransfers);
    }
}
