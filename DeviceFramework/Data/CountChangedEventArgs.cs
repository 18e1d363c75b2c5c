using System;

namespace DeviceFramework.Data
{
    /// <summary>
    /// The number of items in a list changed: Added items were added, Count are held now.
    /// </summary>
    public class CountChangedEventArgs : EventArgs
    {
        public int Added { get; private set; }
        public int Count { get; private set; }

        public CountChangedEventArgs(int added, int count)
        {
            Added = added;
            Count = count;
        }
    }
}
