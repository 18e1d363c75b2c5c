namespace GalreRo
{
    /// <summary>
    /// Holder of the shared component references, created and set up with the others in FenviLin.
    /// </summary>
    public class Command
    {
        private FenviLin.SharedUnits shared;

        public void setupParms(FenviLin.SharedUnits s)
        {
            shared = s;
        }
    }
}
