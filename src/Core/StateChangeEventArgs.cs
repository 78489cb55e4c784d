/*
 * Reports a unit's new state together with the exception that caused it, or null when there was
 * none.
 */
namespace RENSAREN.Net.BIDHASP.Core;

public class StateChangeEventArgs : EventArgs
{
    public CommunicationsUnitState NewState { get; }
    public Exception? RelatedException { get; }

    public StateChangeEventArgs(CommunicationsUnitState newState, Exception? related)
    {
        NewState = newState;
        RelatedException = related;
    }
}
