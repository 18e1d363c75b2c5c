/*
 * Callback signature that receives the sender and the reported transaction step.
 */
namespace RalteRen
{
    public delegate void TransactionStepHandler(object sender, TransactionStepEventArgs eventArgs);
}
