/*
 * Holds request records as classes with public fields and constructors that copy each argument
 * into its matching field, without checks or conversion. Field initializers give the values that a
 * parameterless construction keeps, mostly zero and empty strings; the exceptions are noted at
 * those fields. Only cD10Condition has behaviour of its own: AsString turns one condition into a
 * text fragment. Nothing here sends, serializes or validates the other records, so any length or
 * format limits on their values are the caller's concern.
 */
using System;
 
namespace GalreRo 
{
	/// <summary>
	/// One comparison condition; its four fields stay public and writable after construction, and
	/// AsString reads their current values.
	/// </summary>
	public class cD10Condition
	{
		public int FieldNumber;
		public int CompareOperator;
		public int CompareType;
		public string FieldValue;
		public cD10Condition(int fieldnumber,int compareoperator,int comparetype,string fieldvalue)
		{
			FieldNumber = fieldnumber;
			CompareOperator = compareoperator;
			CompareType = comparetype;
			FieldValue = fieldvalue;
		}
		/// <summary>
		/// Joins the field number padded to at least three digits, the operator and the type as
		/// plain digits, the value unchanged, then the literal four characters &lt;FS&gt;, not the
		/// 0x1C character. Example: (5, 1, 2, "ABC") gives "00512ABC&lt;FS&gt;". The formats set
		/// only minimum widths, so field number 1234 yields four digits and operator 10 yields two,
		/// which shifts every later character. A null FieldValue adds nothing, because string
		/// concatenation treats null as empty.
		/// </summary>
		public string AsString()
		{
			return FieldNumber.ToString("000") + CompareOperator.ToString("0") + CompareType.ToString("0") + FieldValue + "<FS>";
		}
	}

	/// <summary>
	/// Six string fields, all empty by default; the full constructor takes them in declaration
	/// order.
	/// </summary>
	public class D11Req
	{
		public string RID = "";
		public string PkIndex = "";
		public string Modulus = "";
		public string Exponent = "";
		public string Checksum = "";
		public string ExpirationDate = "";
		public D11Req(){}
		/// <summary>
		/// Assigns the arguments as given, so passing null replaces the empty-string default with
		/// null; the same holds for every constructor here.
		/// </summary>
		public D11Req(string rid,
			string pkindex,
			string modulus,
			string exponent,
			string checksum,
			string expirationdate)
		{
			RID = rid;
			PkIndex = pkindex;
			Modulus = modulus;
			Exponent = exponent;
			Checksum = checksum;
			ExpirationDate = expirationdate;
		}
	}

	public class D13Req
	{
		public short RecNumber = 0;
		public short AIDNumber = 0;
		public string SupportedAID = "";
		public int PartialNameFlag = 0;
		public string TermAVN = "";
		public string TermAVN2nd = "";
		public string RecommendAIDName = "";
		public D13Req(){}
		/// <summary>
		/// Parameters follow field order; the parameter recommendedAIDName fills the field
		/// RecommendAIDName.
		/// </summary>
		public D13Req(short recnumber,
			short aidnumber,
			string supportedAID,
			int partialnameflag,
			string termAVN,
			string termAVN2nd,
			string recommendedAIDName)
		{
			RecNumber = recnumber;
			AIDNumber = aidnumber;
			SupportedAID = supportedAID;
			PartialNameFlag = partialnameflag;
			TermAVN = termAVN;
			TermAVN2nd = termAVN2nd;
			RecommendAIDName = recommendedAIDName;
		}
	}

	/// <summary>
	/// The largest record here: shorts for numbers and flags, ints for FloorLimit, RSThreshold and
	/// EMVCounter, and strings for everything else. Every field has an initializer, so the
	/// parameterless constructor yields a complete record.
	/// </summary>
	public class D14Req
	{
		public short RecNumber = 0;
		public short SchmRef = 0;
		public short IssuerRef = 0;
		public short TRMDataPresent = 0;
		public short TargetRSPercent = 0;
		/// <summary>
		/// Held as an int here, while D18Req keeps its floor limit as a string and D19Req as a
		/// decimal.
		/// </summary>
		public int FloorLimit  = 0;
		public int RSThreshold = 0;
		public short MaxTargetRSPercent  = 0;
		public short MerchForceOnlineFlg = 0;
		public short BlackListCardSupportFlg = 0;
		public short FallBackAllowedFlg = 0;
		public string TACDefault = "";
		public string TACDenial = "";
		public string TACOnline = "";
		public string DefaultTDOL = "";
		public string DefaultDDOL = "";
		public short NextRecord = 0;
		public short AutoSelectAppl = 0;
		public int EMVCounter = 0;
		public string CountryCode = "";
		public string CurrencyCode = "";
		public string TermCapability = "";
		public string AdditionalCapability = "";
		public string TermType = "";
		public string MerchCatCode = "";
		public string TerminalCatCode = "";
		public string TermID = "";
		public string MerchID = "";
		public string AcquireID = "";
		public string CAPKIndex = "";
		public string PINBypassFlg = "";
		public string PINTimeout = "";
		public string PINFormat = "";
		public string PINScriptNumber = "";
		public string PINMacroNumber = "";
		public string PINDevriKeyFlg = "";
		public string PINDevriMacroNum = "";
		public string CardStatDisplayFlg = "";
		public short TermCurrExp = 0;
		public short IssAcqFlag = 0;
		public short NoDisplaySupportFlag = 0;
		public short ModifyCandListFlag = 0;
		public string StringRFU1 = "";
		public string StringRFU2 = "";
		public string StringRFU3 = "";
		/// <summary>
		/// Defaults to 2, not 0, both here and as the constructor's optional argument, so the
		/// parameterless constructor and a call giving only the required arguments agree on it.
		/// </summary>
		public short ShortRFU1 = 2;
		public short ShortRFU2 = 0;
		public short ShortRFU3 = 0;


		public D14Req(){}

		/// <summary>
		/// The first 42 parameters are required and follow field order, and the last six are
		/// optional with defaults equal to the field initializers. termcapacity and
		/// additionalcapacity fill TermCapability and AdditionalCapability. Many neighbouring
		/// parameters share type short or string, so swapping two of them still compiles; named
		/// arguments guard against that.
		/// </summary>
		public D14Req(short recnumber,
			short schmref,
			short issuerref,
			short trmdatapresent,
			short targetrspercent,
			int floorlimit,
			int rsthreshold,
			short maxtargetrspercent,
			short merchforceonlineflg,
			short blacklistcardsupportflg,
			short fallbackallowedflg,
			string tacdefault,
			string tacdenial,
			string taconline,
			string defaulttdol,
			string defaultddol,
			short nextrecord,
			short autoselectappl,
			int emvcounter,
			string countrycode,
			string currencycode,
			string termcapacity,
			string additionalcapacity,
			string termtype,
			string merchcatcode,
			string terminalcatcode,
			string termid,
			string merchid,
			string acquireid,
			string capkindex,
			string pinbypassflg,
			string pintimeout,
			string pinformat,
			string pinscriptnumber,
			string pinmacronumber,
			string pindevrikeyflg,
			string pindevrimacronum,
			string cardstatdisplayflg,
			short termcurrexp,
			short issacqflag,
			short nodisplaysupportflag,
			short modifycandlistflag,
			string stringrfu1 = "",
			string stringrfu2 = "",
			string stringrfu3 = "",
			short shortrfu1 = 2,
			short shortrfu2 = 0,
			short shortrfu3 = 0
		)
		{
			RecNumber= recnumber;
			SchmRef = schmref;
			IssuerRef = issuerref;
			TRMDataPresent = trmdatapresent;
			TargetRSPercent = targetrspercent;
			FloorLimit = floorlimit;
			RSThreshold = rsthreshold;
			MaxTargetRSPercent = maxtargetrspercent;
			MerchForceOnlineFlg = merchforceonlineflg;
			BlackListCardSupportFlg = blacklistcardsupportflg;
			FallBackAllowedFlg = fallbackallowedflg;
			TACDefault = tacdefault;
			TACDenial = tacdenial;
			TACOnline = taconline;
			DefaultTDOL = defaulttdol;
			DefaultDDOL = defaultddol;
			NextRecord = nextrecord;
			AutoSelectAppl = autoselectappl;
			EMVCounter = emvcounter;
			CountryCode = countrycode;
			CurrencyCode = currencycode;
			TermCapability = termcapacity;
			AdditionalCapability = additionalcapacity;
			TermType = termtype;
			MerchCatCode = merchcatcode;
			TerminalCatCode = terminalcatcode;
			TermID = termid;
			MerchID = merchid;
			AcquireID = acquireid;
			CAPKIndex = capkindex;
			PINBypassFlg = pinbypassflg;
			PINTimeout = pintimeout;
			PINFormat = pinformat;
			PINScriptNumber = pinscriptnumber;
			PINMacroNumber = pinmacronumber;
			PINDevriKeyFlg = pindevrikeyflg;
			PINDevriMacroNum = pindevrimacronum;
			CardStatDisplayFlg = cardstatdisplayflg;
			TermCurrExp = termcurrexp;
			IssAcqFlag = issacqflag;
			NoDisplaySupportFlag = nodisplaysupportflag;
			ModifyCandListFlag = modifycandlistflag;
			StringRFU1 = stringrfu1;
			StringRFU2 = stringrfu2;
			StringRFU3 = stringrfu3;
			ShortRFU1 = shortrfu1;
			ShortRFU2 = shortrfu2;
			ShortRFU3 = shortrfu3;
		}
	}

	public class D15Req
	{
		public short RecNumber = 0;
		public int InNbrOfTransactions = 0;
		public string szSchemeLabel = "";
		public string szRID = "";
		public string szCSNList = "";
		public int inEMVTableRecords = 0;
		public string szCSNListFile = "";
		public D15Req(){}
		/// <summary>
		/// The first parameter, named reqnumber, is stored in RecNumber; the rest follow field
		/// order.
		/// </summary>
		public D15Req(short reqnumber,int innbroftransactions,string szschemelabel, string szrid,string szcsnlist, int inemvtablerecords, string szcsnlistfile )
		{
			RecNumber = reqnumber;
			InNbrOfTransactions = innbroftransactions;
			szSchemeLabel = szschemelabel;
			szRID = szrid;
			szCSNList = szcsnlist;
			inEMVTableRecords = inemvtablerecords;
			szCSNListFile = szcsnlistfile;
		}
		
	}

	/// <summary>
	/// Only two values, a short and an int, both zero by default.
	/// </summary>
	public class D16Req
	{
		public short sTableNumber = 0;
		public int iNumberOfRecords = 0;
		public D16Req(){}
		public D16Req(short stablenumber,int inumberofrecords)
		{
			sTableNumber = stablenumber;
			iNumberOfRecords = inumberofrecords;
		}
	}

	public class D17Req
	{
		public int iRecNumber = 0;
		public string SupportedAID = "";
		public short sEMVTrecNumber = 0;
		public short sMaxAIDLength = 0;
		public short sApplicationFlow = 0;
		public short sPartialName = 0;
		public short sAccySelFlag = 0;
		public short sCTLSEnableFlag = 0;
		public short sTransactionScheme = 0;
		public D17Req(){}
		/// <summary>
		/// Takes an int record number, unlike the short RecNumber fields of D13Req, D14Req and
		/// others, followed by the AID string and seven shorts in field order.
		/// </summary>
		public D17Req(int irecnumber,
			string supportedaid,
			short semvtrecnumber,
			short smaxaidlength,
			short sapplicationflow,
			short spartialname,
			short saccyselflag,
			short sctlsenableflag,
			short stransactionscheme)
		{
			iRecNumber = irecnumber;
			SupportedAID = supportedaid;
			sEMVTrecNumber = semvtrecnumber;
			sMaxAIDLength = smaxaidlength;
			sApplicationFlow = sapplicationflow;
			sPartialName = spartialname;
			sAccySelFlag = saccyselflag;
			sCTLSEnableFlag = sctlsenableflag;
			sTransactionScheme = stransactionscheme;
		}

	}

	/// <summary>
	/// v2.2.0 2013-08-21 - TTQ
	/// </summary>
	public class D18Req
	{
		public string BelowFloorLimitTermCapabilities = "";
		public string AboveFloorLimitTermCapabilities = "";
		public string FloorLimit = "";
		/// <summary>
		/// This is the only constructor and every parameter is optional, so new D18Req() stores
		/// "0008C8", "0028C8" and "0" rather than the empty strings from the field initializers.
		/// Those initializers never survive construction.
		/// </summary>
		public D18Req(string belowfloorlimittermcapabilities = "0008C8",
					 string abovefloorlimittermcapabilities = "0028C8",
					 string floorlimit = "0")
		{
			BelowFloorLimitTermCapabilities = belowfloorlimittermcapabilities;
			AboveFloorLimitTermCapabilities = abovefloorlimittermcapabilities;
			FloorLimit = floorlimit;
		}
	}
	/// <summary>
	/// v2.2.0 2013-08-21 - Contactless
	/// </summary>
	public class D19Req
	{
		public short RecNumber = 0;
		public String GroupName = "";
		/// <summary>
		/// The limits are decimal, so a value such as 10.50 is kept exactly, unlike the float
		/// limits of D20Req.
		/// </summary>
		public decimal CTLSFloorLimit = 0;
		public decimal CTLSCVMLimit = 0;
		public decimal CTLSTRNLimit = 0;
		public string CTLSTACDefault = "";
		public string CTLSTACDenial = "";
		public string CTLSTACOnline = "";
		public string VISATTQ = "";
		public int MTVIndex = 0;

		public string TeminalCapabilities = "";
		public string AdditionalTerminal = "";
		public string CTLSCountryCode = "";
		public string CTLSCurrencyCode = "";

		public D19Req() { }

		/// <summary>
		/// Fourteen parameters in field order; the three limit arguments are decimal, so literal
		/// values need the m suffix, as in 25.00m.
		/// </summary>
		public D19Req(short recnumber,
					String groupname,
					decimal ctlsfloorlimit,
					decimal ctlscvmlimit,
					decimal ctlstrnlimit,
					string ctlstacdefault,
					string ctlstacdenial,
					string ctlstaconline,
					string visattq,
					int mtvindex,
					string teminalcapabilities,
					string additionalterminal,
					string ctlscountrycode,
					string ctlscurrencycode)
		{
			RecNumber = recnumber;
			GroupName = groupname;
			CTLSFloorLimit = ctlsfloorlimit;
			CTLSCVMLimit = ctlscvmlimit;
			CTLSTRNLimit = ctlstrnlimit;
			CTLSTACDefault = ctlstacdefault;
			CTLSTACDenial = ctlstacdenial;
			CTLSTACOnline = ctlstaconline;
			VISATTQ = visattq;
			MTVIndex = mtvindex;
			TeminalCapabilities = teminalcapabilities;
			AdditionalTerminal = additionalterminal;
			CTLSCountryCode = ctlscountrycode;
			CTLSCurrencyCode = ctlscurrencycode;

		}

	}
	/// <summary>
	/// v2.2.0 2013-08-21 - Contactless
	/// </summary>
	public class D20Req
	{
		public short RecNumber = 0;
		public string CTLSMerchantType = "";
		public string CTLSTermTranInfo = "";
		public string CTLSTermTranType = "";
		/// <summary>
		/// Stored as float, so a value such as 0.1 is held as the nearest binary fraction and may
		/// print differently from how it was entered.
		/// </summary>
		public float CTLSReqReceiptLimit = 0;
		public string CTLSOptionStatus = "";
		public float CTLSReaderFloorLimit = 0;


		public D20Req() { }

		/// <summary>
		/// Seven parameters in field order; the two limits take float arguments, so literal values
		/// need the f suffix.
		/// </summary>
		public D20Req(short recnumber,
					string ctlsmerchanttype,
					string ctlstermtraninfo,
					string ctlstermtrantype,
					float ctlsreqreceiptlimit,
					string ctlsoptionstatus,
					float ctlsreaderfloorlimit)
		{
			RecNumber = recnumber;
			CTLSMerchantType = ctlsmerchanttype;
			CTLSTermTranInfo = ctlstermtraninfo;
			CTLSTermTranType = ctlstermtrantype;
			CTLSReqReceiptLimit = ctlsreqreceiptlimit;
			CTLSOptionStatus = ctlsoptionstatus;
			CTLSReaderFloorLimit = ctlsreaderfloorlimit;
		}
	}

	/// <summary>
	/// 2013-10-03 - Contactless
	/// </summary>
	public class D21Req
	{
		public short RecNumber = 0;
		public short EESTIndex = 0;

		public short CardInputCap = 0;
		public short SecurityCapability = 0;
		public short EMVCVMReqCapabilities = 0;
		public short EMVNoCVMReqCapabilities = 0;
		public short MagStripeCVMReqCapabilities = 0;
		public short MagStripeNoCVMReqCapabilities = 0;
		public string DefaultUDOL = "";
		public decimal RdrCTLSTransLimitNoOnDeviceCVM = 0;
		public decimal RdrCTLSTransLimitOnDeviceCVM = 0;
		public short KernelConfig = 0;

		public D21Req() { }

		/// <summary>
		/// Twelve parameters in field order: eight shorts, the UDOL string, two decimal limits,
		/// then the short KernelConfig.
		/// </summary>
		public D21Req(
				short recnumber,
				short eestindex,
				short cardinputcap,
				short securitycapability,
				short emvcvmreqcapabilities,
				short emvnocvmreqcapabilities,
				short magstripecvmreqcapabilities,
				short magstripenocvmreqcapabilities,
				string defaultudol,
				decimal rdrctlstranslimitnoondevicecvm,
				decimal rdrctlstranslimitondevicecvm,
				short kernelconfig)
		{
			RecNumber = recnumber;
			EESTIndex = eestindex;
			CardInputCap = cardinputcap;
			SecurityCapability = securitycapability;
			EMVCVMReqCapabilities = emvcvmreqcapabilities;
			EMVNoCVMReqCapabilities = emvnocvmreqcapabilities;
			MagStripeCVMReqCapabilities = magstripecvmreqcapabilities;
			MagStripeNoCVMReqCapabilities = magstripenocvmreqcapabilities;
			DefaultUDOL = defaultudol;
			RdrCTLSTransLimitNoOnDeviceCVM = rdrctlstranslimitnoondevicecvm;
			RdrCTLSTransLimitOnDeviceCVM = rdrctlstranslimitondevicecvm;
			KernelConfig = kernelconfig;
		}
	}
	/// <summary>
	/// 2013-10-03 - Contactless
	/// </summary>
	public class D22Req
	{

		public string MerchCustomData = "";
		public short MaxNumTornTransRec = 0;
		public short MaxLifeOfTornTransRec = 0;
		public short BalReadBeforeGAC = 0;
		public short BalReadAfterGAC = 0;

		public D22Req() { }
		//DEV 002.002 Added
		public D22Req(string merchcustomdata
			, short maxnumtorntransrec
			, short maxlifeoftorntransrec
			, short balreadbeforegac
			, short balreadaftergac)
		{

			// Copies in parameter order with no range checks, so any short value, including a
			// negative one, is stored.
			MerchCustomData = merchcustomdata;
			MaxNumTornTransRec = maxnumtorntransrec;
			MaxLifeOfTornTransRec = maxlifeoftorntransrec;
			BalReadBeforeGAC = balreadbeforegac;
			BalReadAfterGAC = balreadaftergac;
		} //DEV 002.002
	}

	/// 2013-10-03 - Contactless
	public class D23Req
	{
		public short EESTIndex = 0;
		public decimal CTLSCVMLimit = 0;
		public decimal CTLSTranLimit = 0;
		/// <summary>
		/// Has no initializer, so it is null after the parameterless constructor, unlike the other
		/// strings in this class, which start empty.
		/// </summary>
		public string CTLSTermCapabilities;
		public string CTLSTACDefault = "";
		public string CTLSTACDeniel = "";
		public string CTLSTACOnline = "";
		public short SecurityCapability = 0;
		public short EMVCVMReqCapabilities = 0;
		public short EMVNoCVMReqCapabilities = 0;
		public decimal RdrCTLSTransLimitNoOnDeviceCVM = 0;
		public decimal RdrCTLSTransLimitOnDeviceCVM = 0;
		/// <summary>
		/// Also has no initializer, but as a short it starts at 0, the same as the initialized
		/// fields.
		/// </summary>
		public short KernelConfig;
		public D23Req() { }

		/// <summary>
		/// Thirteen parameters in field order; the transaction limits are decimal here, as in
		/// D21Req.
		/// </summary>
		public D23Req(
			short eestindex,
			decimal ctlscvmlimit,
			decimal ctlstranlimit,
			string ctlstermcapabilities,
			string ctlstacdefault,
			string ctlstacdeniel,
			string ctlstaconline,
			short securitycapability,
			short emvcvmreqcapabilities,
			short emvnocvmreqcapabilities,
			decimal rdrctlstranslimitnoondevicecvm,
			decimal rdrctlstranslimitondevicecvm,
			short kernelconfig)
		{
			EESTIndex = eestindex;
			CTLSCVMLimit = ctlscvmlimit;
			CTLSTranLimit = ctlstranlimit;
			CTLSTermCapabilities = ctlstermcapabilities;
			CTLSTACDefault = ctlstacdefault;
			CTLSTACDeniel = ctlstacdeniel;
			CTLSTACOnline = ctlstaconline;
			SecurityCapability = securitycapability;
			EMVCVMReqCapabilities = emvcvmreqcapabilities;
			EMVNoCVMReqCapabilities = emvnocvmreqcapabilities;
			RdrCTLSTransLimitNoOnDeviceCVM = rdrctlstranslimitnoondevicecvm;
			RdrCTLSTransLimitOnDeviceCVM = rdrctlstranslimitondevicecvm;
			KernelConfig = kernelconfig;
		}
	}
	/// 2013-10-03 - Contactless
	public class D25Req
	{
		//Contactless type
		public short VisaDEBIT = 0; //Visa - added as part of AP PIN-bypass
		public short CTLSmode = 0; //VISA - pre-GAC contactless mode
		public short PDOL = 0; //VISA - Skip PDOL in GPO command
		public short ValueLink = 0; //ValueLink(PIN DEBIT / SVAs) - CTLS
		public short SoftCardNFC = 0; //Add soft card NFC
		public short AMEXCTLSmode = 0; //AMEX pre-GAC Post quickVSDC and Mobile
		public short Mobile = 0;  //Mobile (non EMV - POS enhancement PP)
		public short DebitEMV_AID = 0;	//Debit EMVAID (for a chip pin debit card can have an EMV debit AID)
		public short PayPass = 0;
		//String field for reserved for future 
		public string RFU = "";

		/// <summary>
		/// Leaves all nine shorts at zero and RFU empty.
		/// </summary>
		public D25Req() { }
		//Constructor
		public D25Req(short visadebit, short ctlsmode, short pdol, short valuelink,
						short softcardnfc, short amexctlsmode, short mobile,
						short debitemv_aid, short paypass, string rfu)
		{
			// Arguments are assigned in field order, with rfu last.
			VisaDEBIT = visadebit;
			CTLSmode = ctlsmode;
			PDOL = pdol;
			ValueLink = valuelink;
			SoftCardNFC = softcardnfc;
			AMEXCTLSmode = amexctlsmode;
			Mobile = mobile;
			DebitEMV_AID = debitemv_aid;
			PayPass = paypass;
			RFU = rfu;
		}
	}
	/// <summary>
	/// 2014-02-28 - Contactless
	/// </summary>
	public class D26Req
	{
		public short CardSupportedIndex = 0;
		public short RecordNumber = 0;
		public string AID = "";
		public string ApplicationVersionName = "";

		public D26Req() { }
		//Constructor
		public D26Req(short cardsupportedindex, short recordnumber, string aid, string applicationversionname)
		{
			// The index and record number are shorts, and the AID and version name are strings
			// stored unchanged.
			CardSupportedIndex = cardsupportedindex;
			RecordNumber = recordnumber;
			AID = aid;
			ApplicationVersionName = applicationversionname;
		}
	}


  /// <summary>
  /// Four display lines, each a short flag paired with its text, after a leading ClearOrDisplayNew
  /// value. The fields and constructor match D32Req exactly, so values can be copied field by field
  /// between the two.
  /// </summary>
  public class D30Req
  {
    public short ClearOrDisplayNew = 0;
    public short bShowAmountLine1 = 0;
    public string TextLine1 = "";
    public short bShowAmountLine2 = 0;
    public string TextLine2 = "";
    public short bShowAmountLine3 = 0;
    public string TextLine3 = "";
    public short bShowAmountLine4 = 0;
    public string TextLine4 = "";
    public D30Req() { }

    /// <summary>
    /// Flags and texts alternate between short and string, so a shifted argument list fails to
    /// compile, but swapping two lines' texts or two lines' flags does not.
    /// </summary>
    public D30Req(short clearordisplaynew,
      short bshowamountline1,
      string textline1,
      short bshowamountline2,
      string textline2,
      short bshowamountline3,
      string textline3,
      short bshowamountline4,
      string textline4)
    {
      ClearOrDisplayNew = clearordisplaynew;
      bShowAmountLine1 = bshowamountline1;
      TextLine1 = textline1;
      bShowAmountLine2 = bshowamountline2;
      TextLine2 = textline2;
      bShowAmountLine3 = bshowamountline3;
      TextLine3 = textline3;
      bShowAmountLine4 = bshowamountline4;
      TextLine4 = textline4;
    }
  }

  /// <summary>
  /// Same layout as D30Req, but a separate type, so one cannot be passed where the other is
  /// expected.
  /// </summary>
  public class D32Req
  {
    public short ClearOrDisplayNew = 0;
    public short bShowAmountLine1 = 0;
    public string TextLine1 = "";
    public short bShowAmountLine2 = 0;
    public string TextLine2 = "";
    public short bShowAmountLine3 = 0;
    public string TextLine3 = "";
    public short bShowAmountLine4 = 0;
    public string TextLine4 = "";
    public D32Req() { }

    /// <summary>
    /// Assigns in the same order as the D30Req constructor.
    /// </summary>
    public D32Req(short clearordisplaynew,
      short bshowamountline1,
      string textline1,
      short bshowamountline2,
      string textline2,
      short bshowamountline3,
      string textline3,
      short bshowamountline4,
      string textline4)
    {
      ClearOrDisplayNew = clearordisplaynew;
      bShowAmountLine1 = bshowamountline1;
      TextLine1 = textline1;
      bShowAmountLine2 = bshowamountline2;
      TextLine2 = textline2;
      bShowAmountLine3 = bshowamountline3;
      TextLine3 = textline3;
      bShowAmountLine4 = bshowamountline4;
      TextLine4 = textline4;
    }
  }
}
