/*
 * Holds claimed request files in first-in, first-out order as pairs of filename and loaded
 * request. Push wraps the two values into one element, and Pop returns null rather than throwing
 * when the queue is empty.
 */
using System.Collections.Generic;

namespace VeldaTo
{
    public class cFileProcessingQueue
    {
        public Queue<cFileProcessingElement> Elements;



        public cFileProcessingQueue()
        {
            this.Elements = new Queue<cFileProcessingElement>();
        }


        public bool ElementsPending()
        {
            return (this.Elements.Count > 0);


        }

        public void Push(string filename, cXMLRequest request)
        {
            cFileProcessingElement element = new cFileProcessingElement(filename, request);

            this.Elements.Enqueue(element);
        }


        /// <summary>
        /// Checking ElementsPending first avoids the exception that Queue.Dequeue throws on an
        /// empty queue.
        /// </summary>
        public cFileProcessingElement Pop()
        {
            if (this.ElementsPending())
            {
                return this.Elements.Dequeue();
            }
            else
            {
                return null;
            }
        }




    }
}
