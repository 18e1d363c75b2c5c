/*
 * Carries one SybenoTransactionStep to TransactionStepHandler subscribers; Step cannot be changed
 * from outside the class.
 */
namespace RalteRen
{
    public class TransactionStepEventArgs
    {
        public SybenoTransactionStep Step { get; private set; }
        public TransactionStepEventArgs(SybenoTransactionStep step)
        {
            Step = step;
        }
    }
}
