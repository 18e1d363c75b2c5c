/*
 * Mutable holder for one named connection profile: two endpoint addresses that share a default
 * host, a username, password and key that start as empty strings, three integer ids and an
 * industry type. ToString returns Name, so a profile shows by its name wherever it is turned into
 * text.
 */
using System;

namespace Exerciser_for_Hardware
{
  class Credentials
  {
    public string Name { get; set; }

    string _statsUrl = "http://test.taldeto.com";
    public string StatsUrl
    {
      get { return _statsUrl; }
      set { this._statsUrl = value; }
    }

    string _transUrl = "http://test.taldeto.com";
    public string TransUrl
    {
      get { return _transUrl; }
      set { this._transUrl = value; }
    }

    /// <summary>
    /// Starts as String.Empty so an unset value reads as empty rather than null, though the setter
    /// still accepts null.
    /// </summary>
    string _username = String.Empty;
    public string Username
    {
      get { return _username; }
      set { this._username = value; }
    }

    string _password = String.Empty;
    public string Password
    {
      get { return _password; }
      set { this._password = value; }
    }

    public int ClientId { get; set; }

    public int SiteId { get; set; }

    public int PriceId { get; set; }

    string _key = String.Empty;
    public string Key
    {
      get { return _key; }
      set { this._key = value; }
    }

    public IndustryType Industry { get; set; }

    /// <summary>
    /// Returns null if Name was never assigned.
    /// </summary>
    public override string ToString()
    {
      return Name;
    }
  }
}
