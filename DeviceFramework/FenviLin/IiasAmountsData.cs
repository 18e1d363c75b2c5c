using System.Collections.Generic;

namespace FenviLin
{
    /// <summary>
    /// The health-card (IIAS) amounts of a transaction. Built empty, it is no health card; built
    /// from the amounts that HalBase.GetIiasAmounts checked, it is one: Amount is the health
    /// total, SalesTax the tax when given, and IndustrySpecificParams the itemized amounts that
    /// go to the gateway as industry specifics.
    /// </summary>
    public class IiasAmountsData
    {
        public bool IsHealthCard { get; private set; }
        public decimal? Amount { get; private set; }
        public decimal? SalesTax { get; private set; }
        public List<KeyValuePair<string, string>> IndustrySpecificParams { get; private set; }

        public IiasAmountsData()
        {
            IndustrySpecificParams = new List<KeyValuePair<string, string>>();
        }

        public IiasAmountsData(decimal amount, decimal? salesTax, List<KeyValuePair<string, string>> industrySpecificParams)
        {
            IsHealthCard = true;
            Amount = amount;
            SalesTax = salesTax;
            IndustrySpecificParams = industrySpecificParams ?? new List<KeyValuePair<string, string>>();
        }
    }
}
