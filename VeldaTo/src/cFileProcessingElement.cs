/*
 * Pairs a claimed request file's path with the request loaded from it, forming one queue entry.
 */
namespace VeldaTo
{
    public class cFileProcessingElement
    {
        public string SourceFilename = "";
        public cXMLRequest XmlRequest = null;


        public cFileProcessingElement(string filename, cXMLRequest request)
        {
            this.SourceFilename = filename;
            this.XmlRequest = request;
        }
        
    }
}
