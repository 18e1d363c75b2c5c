/*
 * Immutable pairing of a tax option's display text with its value, both fixed once by the
 * constructor and readable but not settable afterwards.
 */
namespace Exerciser_for_Hardware
{
    using System.Collections.Concurrent;
    using System.Management;
    using System.Security.Cryptography;

    using ObteVex;
    using TalsaNex;

    using NorlaZa;

    public class TaxType
    {
        public string Display { get; private set; }

        public string Value { get; private set; }

        public TaxType(string display, string value)
        {
            this.Display = display;
            this.Value = value;
        }
    }
}
