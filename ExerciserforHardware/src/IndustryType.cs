namespace Exerciser_for_Hardware
{
    /// <summary>
    /// One choice-list entry for the industry of a login, pairing the shown text with the value sent.
    /// </summary>
    public class IndustryType
    {
        public string Display { get; private set; }

        public string Value { get; private set; }

        public IndustryType(string display, string value)
        {
            this.Display = display;
            this.Value = value;
        }
    }
}
