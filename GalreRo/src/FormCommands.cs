/*
 * Builds text commands for a device, each made of a name followed by parameters, and parses the
 * byte responses the device sends back. FormCommandBase.SetCommandProperties runs from the
 * constructors and produces the string, UTF-8 byte and hex-annotated forms in one pass. It also
 * stores the name in _cmdName, which the Response setters later use to find where the payload
 * starts. Most derived classes only fix a command name and a parameter order, while GetInputData
 * and GetSignatureData supply their own Response parsing. Helper.ToHexString produces the
 * angle-bracketed hex text used in all the hex-annotated forms.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalreRo
{
  internal static class Helper
  {
    /// <summary>
    /// Renders bytes[start] up to but not including bytes[length] as two-digit uppercase hex, each
    /// wrapped in angle brackets, so length works as an exclusive end index rather than a count.
    /// For bytes {0x41, 0x1C, 0x31} with start 1 and length 3 the result is "&lt;1C&gt;&lt;31&gt;".
    /// When start is not below length the loop never runs and null is returned, not an empty
    /// string.
    /// </summary>
    internal static string ToHexString(byte[] bytes, int start, int length)
    {
      String retValue = null;
      for (int i = start; i < length; ++i)
      {
        retValue += '<' + bytes[i].ToString("X2") + '>';
      }
      return retValue;
    }



  }

	/// <summary>
	/// Provides an abstract base class from which all Form command classes in this directory inherit
	/// </summary>
  public abstract class FormCommandBase
  {
    /// <summary>
    /// The separator placed before each parameter unless a command omits it: a one-character string
    /// holding 0x1C, the same character GetInputData splits responses on.
    /// </summary>
    private static readonly string FS_AS_STRING = new string(Convert.ToChar(0x1C), 1);
    
    /// <summary>
    /// Set by SetCommandProperties; the Response setters use its length as the byte count of the
    /// echoed command name at the start of a response, so it must be set before any Response is
    /// assigned.
    /// </summary>
    protected string _cmdName;
    /// <summary>
    /// The command as a string.
    /// </summary>
    public string CommandAsString { get; protected set; }
    /// <summary>
    /// The command as a hex string.
    /// </summary>
    public string CommandAsHexString { get; protected set; }
    /// <summary>
    /// The command as a byte array.
    /// </summary>
    public byte[] CommandAsByteArray { get; protected set; }

    /// <summary>
    /// The return value sent by the PED.
    /// </summary>
    public byte[] Response
    {
      // Expects the echoed command name, one more byte, the payload, then two trailing bytes, and
      // rejects arrays shorter than the name plus two. Example for a four-character name and a
      // 10-byte response: ReturnValue decodes bytes 5 to 7 (count 10 - 4 - 1 - 2 = 3).
      // ResponseAsHexString is the first four bytes as text followed by the hex of bytes 4 to 7,
      // since ToHexString stops before index 8.
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException(null, "Response byte array is null.");
        }
        if (value.Length < (_cmdName.Length + 2))
        {
          throw new ArgumentException("Response byte array is to short.");
        }
        ReturnValue = System.Text.Encoding.UTF8.GetString(value, _cmdName.Length + 1, value.Length - _cmdName.Length - 1 - 2);
        ResponseAsHexString = System.Text.Encoding.UTF8.GetString(value, 0, _cmdName.Length) + Helper.ToHexString(value, _cmdName.Length, value.Length - 2);
      }
    }

    /// <summary>
    /// The return value as a string
    /// </summary>
    public string ResponseAsHexString { get; protected set; }

    /// <summary>
    /// The result of the action.
    /// </summary>
    public string ReturnValue { get; protected set; }

    /// <summary>
    /// Leaves every property and _cmdName null, so a subclass using it must call
    /// SetCommandProperties before any Response is assigned.
    /// </summary>
    protected FormCommandBase() {}
    protected FormCommandBase(string cmdName, params string[] parms)
    {
      SetCommandProperties(cmdName, false, parms);
    }
    protected FormCommandBase(string cmdName, bool ommitFieldSeparator, params string[] parms)
    {
      SetCommandProperties(cmdName, ommitFieldSeparator, parms);
    }

    /// <summary>
    /// Concatenates the name and the parameters in order, with the separator before each parameter
    /// unless ommitFieldSeparator is true. It then stores the text, its UTF-8 bytes and a hex form.
    /// Example: InitForm("F1", true) yields XIFM, separator, F1, separator, 1, and the hex form
    /// keeps XIFM as text followed by &lt;1C&gt;&lt;46&gt;&lt;31&gt;&lt;1C&gt;&lt;31&gt;.
    /// </summary>
    protected void SetCommandProperties(string cmdName, bool ommitFieldSeparator, params string[] parms)
    {
      _cmdName = cmdName;

      String cmdAsStr = cmdName;
      if (ommitFieldSeparator)
      {
        for (int n = 0; n < parms.Length; ++n)
        {
          cmdAsStr += parms[n];
        }
      }
      else
      {

        for (int n = 0; n < parms.Length; ++n)
        {
          cmdAsStr += FS_AS_STRING + parms[n];
        }
      }
      CommandAsString = cmdAsStr;

      byte[] cmdAsByteArray = System.Text.Encoding.UTF8.GetBytes(cmdAsStr);
      CommandAsByteArray = cmdAsByteArray;

      // Uses the name's character count as a byte offset, which lines up only while the name
      // encodes to one byte per character in UTF-8, as each name passed in this file does.
      String cmdAsHexStr = cmdName + Helper.ToHexString(cmdAsByteArray, cmdName.Length, cmdAsByteArray.Length);
      CommandAsHexString = cmdAsHexStr;
    }
  }

  /// <summary>
  /// Initialise form
  /// </summary>
  public class InitForm : FormCommandBase
  {
    /// <summary>
    /// The flag is sent as the text "1" or "0" after the form name.
    /// </summary>
    public InitForm(string formName, bool disbleFormAfterEvent) : base( "XIFM", formName, disbleFormAfterEvent ? "1" : "0") {}
  }

  /// <summary>
  /// Show form
  /// </summary>
  public class ShowForm : FormCommandBase
  {
    /// <summary>
    /// Passes no parameters, so the command text is just XSFM with no separator.
    /// </summary>
    public ShowForm() : base("XSFM") {}
  }

  /// <summary>
  /// Get properity value
  /// </summary>
  public class GetPropValue : FormCommandBase
  {
    public GetPropValue(string controlID, string propName, string propType) : base( "XGPV", controlID, propName, propType) {}
  }

  /// <summary>
  /// Set properity value
  /// </summary>
  public class SetPropValue : FormCommandBase
  {
    public SetPropValue(string controlID, string propName, string propType, string propValue ) : base ( "XSPV", controlID, propName, propType, propValue) {}
  }

  /// <summary>
  /// Add textbox text
  /// </summary>
  public class AddTextboxText : FormCommandBase
  {
    public AddTextboxText(string ControlID, string text) : base( "XATT", ControlID, text) {}
  }

  /// <summary>
  /// Repalce textbox text
  /// </summary>
  public class ReplaceTextboxText : FormCommandBase
  {
    public ReplaceTextboxText(string ControlID, string text) : base( "XRTT", ControlID, text) {}
  }

  /// <summary>
  /// Clear textbox text
  /// </summary>
  public class ClearTextboxText : FormCommandBase
  {
    public ClearTextboxText(string ControlID) : base( "XCTT", ControlID) {}
  }

  /// <summary>
  /// Clear listbox text
  /// </summary>
  public class ClearListbox : FormCommandBase
  {
    public ClearListbox(string controlID) : base( "XCLB", controlID ) {}
  }

  /// <summary>
  /// Add listbox item
  /// </summary>
  public class AddListboxItem : FormCommandBase
  {
    /// <summary>
    /// All four values are passed as text, including the index and the flag, so any number
    /// formatting is up to the caller.
    /// </summary>
    public AddListboxItem(string controlID, string itemIndex, string itemText, string keepCopyFlag) : base( "XALI", controlID, itemIndex, itemText, keepCopyFlag) {}
  }

  /// <summary>
  /// Set listbox top item
  /// </summary>
  public class SetListboxTopItem : FormCommandBase
  {
    public SetListboxTopItem(string controlID, string itemIndex) : base("XSLT", controlID, itemIndex) {}
  }

  /// <summary>
  /// Get input data
  /// </summary>
  public class GetInputData : FormCommandBase
  {    
    public GetInputData() : base( "XGID") {}

    /// <summary>
    /// Hides the base Response rather than overriding it, so this parser runs only when assigned
    /// through a GetInputData reference. Through a FormCommandBase reference the base setter runs
    /// instead and fills the base string ReturnValue.
    /// </summary>
    public byte[] Response
    {
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException(null, "Response byte array is null.");
        }
        if (value.Length < (_cmdName.Length + 2))
        {
          throw new ArgumentException("Response byte array is to short.");
        }

        // Unlike the base class, this keeps the two trailing bytes, so they end up in the last
        // field. The byte range is decoded directly, so multibyte UTF-8 input is handled.
        string temp = System.Text.Encoding.UTF8.GetString(value, _cmdName.Length + 1, value.Length - _cmdName.Length - 1);
        String[] temp1 = temp.Split((char)0x1c); //Fieldseparator

        // Groups the fields into triples, rounding up. Example: 7 fields give n = 7 / 3 = 2, and
        // since 6 < 7, n becomes 3. The groups are fields 0-2, fields 3-5, and field 6 followed by
        // two null slots, because Math.Min copies only what remains and new arrays start filled
        // with nulls.
        Int32 n = temp1.Length / 3;
        if (n * 3 < temp1.Length)
        {
          n++;
        }
        String[][] temp2 = new String[n][];
        for (int i = 0, j = 0; i < n; i++, j += 3)
        {
          String[] temp3 = new String[3];
          Array.Copy(temp1, j, temp3, 0, Math.Min(3, temp1.Length - j));
          temp2[i] = temp3;
        }
        ReturnValue = temp2;
        // Like the base hex form, this leaves out the two trailing bytes, even though the parsed
        // fields include them.
        ResponseAsHexString = System.Text.Encoding.UTF8.GetString(value, 0, _cmdName.Length) + Helper.ToHexString(value, _cmdName.Length, value.Length - 2);
      }
    }
    /// <summary>
    /// Hides the base string ReturnValue; each inner array has exactly three entries.
    /// </summary>
    public String[][] ReturnValue { get; protected set; }
  }

  /// <summary>
  /// Get signature data
  /// </summary>
  public class GetSignatureData : FormCommandBase
  {    
    /// <summary>
    /// Collects the payload chunk of each S02 message in arrival order; SignatureData joins the
    /// chunks.
    /// </summary>
    private List<byte[]> _signatureData = new List<byte[]>();

    /// <summary>
    /// Omits the separator, so any disclaimer text follows S00 directly.
    /// </summary>
    public GetSignatureData() : base("S00", true /* omit field seperator */) 
    {    
    }
    public GetSignatureData(string disclaimerText) : base("S00", true /* omit field seperator */, disclaimerText) 
    {
    }

    /// <summary>
    /// Meant to be assigned once per message. Each call adds an entry to ResponseAsHexString and,
    /// for S02, a signature chunk, while the S01 values and More and LastPacketSize keep only the
    /// latest message's values.
    /// </summary>
    public byte[] Response
    {      
      set
      {
        if (value == null)
        {
          throw new ArgumentNullException(null, "Response byte array is null.");
        }
        // A lone 0x04 byte sets IsCancelled and returns before the list is created, so
        // ResponseAsHexString stays null if this is the first message.
        if ((value.Length == 1) && (value[0] == 0x04))
        {                   
          IsCancelled = true;
          return;
        }
        if (value.Length < 3)
        {
          throw new ArgumentException("Response byte array is to short (len < 3).");
        }

        if (ResponseAsHexString == null)
        {
          ResponseAsHexString = new List<string>();
        }

        // The first three bytes choose the message type, and any type other than S01 or S02
        // throws.
        switch (System.Text.Encoding.UTF8.GetString(value, 0, 3))
        {
          case "S01":
            {
              if (value.Length < 17)
              {
                throw new ArgumentException("S01 response byte array is to short (len < 17).");
              }

              // Reads fixed-position ASCII digits: bytes 3-7 hold the total, 8-11 the packet size,
              // 12 and 13 are single characters, and 14-16 hold the resolution. Int32.Parse throws
              // FormatException if a digit field holds anything else. Later bytes appear only in
              // the hex form.
              TotalBytes = Int32.Parse(System.Text.Encoding.UTF8.GetString(value, 3, 5));
              BytesPerPacket = Int32.Parse(System.Text.Encoding.UTF8.GetString(value, 8, 4));
              SignatureFormat = (Char)value[12];
              Endianness = (Char)value[13];
              Resolution = Int32.Parse(System.Text.Encoding.UTF8.GetString(value, 14, 3));
              ResponseAsHexString.Add(System.Text.Encoding.UTF8.GetString(value, 0, 3) + Helper.ToHexString(value, 3, value.Length - 2));
              break;
            }
          case "S02":
            {
              if (value.Length < 8)
              {
                throw new ArgumentException("S02 response byte array is to short (len < 8).");
              }

              More = (Char)value[3];
              LastPacketSize = Int32.Parse(System.Text.Encoding.UTF8.GetString(value, 4, 4));
              if (value.Length > 8)
              {
                // The chunk runs from byte 8 up to the last two bytes, which are dropped. Example:
                // a 20-byte message gives a 10-byte chunk copied from indices 8 to 17.
                byte[] signature = new byte[value.Length - 8 - 2];
                Array.Copy(value, 8, signature, 0, signature.Length);
                _signatureData.Add(signature);
              }
              ResponseAsHexString.Add(System.Text.Encoding.UTF8.GetString(value, 0, 3) + Helper.ToHexString(value, 3, value.Length - 2));
              break;
            }
          default:
            throw new ArgumentException("Unknown response message type.");
        }
      }
    }

    public List<String> ResponseAsHexString { get; protected set; }

    public Boolean IsCancelled { get; private set; }
    public Int32 TotalBytes { get; private set; }
    public Int32 BytesPerPacket { get; private set; }
    public Char SignatureFormat { get; private set; }
    public Char Endianness { get; private set; }
    public Int32  Resolution { get; private set; }
    public Char More { get; private set; }
    public Int32 LastPacketSize { get; private set; }

    /// <summary>
    /// Builds a new array on each read by summing the chunk lengths, then copies the chunks back to
    /// back in arrival order. With no S02 payloads it returns an empty array.
    /// </summary>
    public byte[] SignatureData
    {
      get
      {
        int totalBytes = 0;
        foreach (byte[] arr in _signatureData)
        {
          totalBytes += arr.Length;
        }

        byte[] ret = new byte[totalBytes];
        int offset = 0;
        foreach (byte[] arr in _signatureData)
        {
          arr.CopyTo(ret, offset);
          offset += arr.Length;
        }
        return ret;
      }
    }
  }
}
