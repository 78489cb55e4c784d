/*
 * Declares the callback signature that receives SpokeWorkflowEventArgs from a sender.
 */
namespace RENSAREN.Net.BIDHASP.Hub
{
    public delegate void SpokeWorkflowEventHandler(object sender, SpokeWorkflowEventArgs e);
}
