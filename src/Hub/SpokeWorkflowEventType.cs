/*
 * Lists the workflow steps reported for a spoke, from creation through disconnection.
 */
namespace RENSAREN.Net.BIDHASP.Hub
{
    public enum SpokeWorkflowEventType
    {
        NEW,
        REGISTER_ATOMIC_TXN,
        CONNECTED,
        ASSIGNED_ID,
        DISCONNECTED
    }

}
