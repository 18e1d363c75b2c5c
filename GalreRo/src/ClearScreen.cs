/*
 * A command whose base is set up from the name "XCLS" alone.
 */
namespace GalreRo
{
    public class ClearScreen : FormCommandBase
    {
        public ClearScreen() :
            base("XCLS")
        {
        }
    }
}
