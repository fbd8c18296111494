/*
 * Maps smart card enumeration values to the text the dumps print, with one static dictionary per
 * enumeration. A caller that uses the indexer gets a KeyNotFoundException for any value that has
 * no entry. Field names differ in case: Table, TableSet and TableNotSet against table.
 */
using System.Collections.Generic;

namespace BravaRa
{
	/// <summary>
	/// TA2 mode bits: the text when the bit is set and when it is clear.
	/// </summary>
	public static class PROTOMODEString
	{
		/// <summary>
		/// The dump takes the text from this table when the bit is set in TA2 and from TableNotSet
		/// when it is clear, so both tables need the same keys. In the tests, TA2 = 0x81 gives
		/// "Unable to change…" with "defined by the interface bytes", and TA2 = 0x11 gives "Capable
		/// to change…" with "implicitly defined".
		/// </summary>
		public static readonly Dictionary<PROTOMODE, string> TableSet = new Dictionary<PROTOMODE, string>
		{
			{ PROTOMODE.ImplicitlyDefine, "Transmission parameters implicitly defined" },
			{ PROTOMODE.ProtocolChange, "Unable to change between negotiable and specific mode" },
		};

		public static readonly Dictionary<PROTOMODE, string> TableNotSet = new Dictionary<PROTOMODE, string>
		{
			{ PROTOMODE.ImplicitlyDefine, "Transmission parameters defined by the interface bytes" },
			{ PROTOMODE.ProtocolChange, "Capable to change between negotiable and specific mode" },
		};
	}

	public static class SCardPresenceString
	{
		/// <summary>
		/// A reader without a card prints as "(0) - Not present" in the tests' reader dump.
		/// </summary>
		public static readonly Dictionary<SCardPresence, string> table = new Dictionary<SCardPresence, string>
		{
			{ SCardPresence.SCARD_P_NOTPRESENT, "Not present" },
			{ SCardPresence.SCARD_P_NOTSWALLOWED, "Card present but not swallowed" },
			{ SCardPresence.SCARD_P_PRESENT, "Card present" },
			{ SCardPresence.SCARD_P_CONFISCATED, "Card confiscated" },
		};
	}

	public static class SCardTypeString
	{
		public static readonly Dictionary<SCardType, string> table = new Dictionary<SCardType, string>
		{
			{ SCardType.SCARD_TYPE_UNKNOWN, "Unknown card type" },
			{ SCardType.SCARD_TYPE_7816ASYNC, "ISO 7816 asynchronous" },
			{ SCardType.SCARD_TYPE_7816SYNC, "ISO 7816 synchronous" },
		};
	}

	public static class SCardMechanismString
	{
		/// <summary>
		/// "No special characteristics" is the text that a reader without a card shows in the
		/// tests' reader dump.
		/// </summary>
		public static readonly Dictionary<SCardMechanism, string> table = new Dictionary<SCardMechanism, string>
		{
			{ SCardMechanism.SCARD_M_NOSPECCHAR, "No special characteristics" },
			{ SCardMechanism.SCARD_M_CARDSWALLOW, "Card swallowing mechanism" },
			{ SCardMechanism.SCARD_M_CARDEJECT, "Card ejection mechanism" },
			{ SCardMechanism.SCARD_M_CARDCAPTURE, "Card capture mechanism" },
		};
	}

	public static class SCardEBCString
	{
		public static readonly Dictionary<SCardEBC, string> table = new Dictionary<SCardEBC, string>
		{
			{ SCardEBC.SCARD_EBC_LRC, "LRC" },
			{ SCardEBC.SCARD_EBC_CRC, "CRC" },
		};
	}

	public static class TXNVALTIDefsString
	{
		public static readonly Dictionary<TXNVALTIDefs, string> table = new Dictionary<TXNVALTIDefs, string>
		{
			{ TXNVALTIDefs.NOADDGBL, "No additional global interface parameters" },
			{ TXNVALTIDefs.SECCHAN, "Secure channel" },
			{ TXNVALTIDefs.SECAPDU, "Secure channel (APDU, packet, seek or proxy)" },
			{ TXNVALTIDefs.LOWIMP, "Low impedance" },
			{ TXNVALTIDefs.UICCCLF, "UICC or contactless interface" },
			{ TXNVALTIDefs.INTCHIP, "Internal chip" },
		};
	}

	public static class TLVTAGString
	{
		/// <summary>
		/// CSDBYTE and CRDCAP are the two tags found in the historical bytes of the tests' sample
		/// ATR.
		/// </summary>
		public static readonly Dictionary<TLVTAG, string> Table = new Dictionary<TLVTAG, string>
		{
			{ TLVTAG.UNKNOWN, "Unknown" },
			{ TLVTAG.CCODE, "Country code" },
			{ TLVTAG.IINO, "Issuer identification number" },
			{ TLVTAG.CSDBYTE, "Card service data" },
			{ TLVTAG.IADATA, "Initial access data" },
			{ TLVTAG.CRDISR, "Card issuer's data" },
			{ TLVTAG.PREISS, "Pre-issuing data" },
			{ TLVTAG.CRDCAP, "Card capabilities" },
			{ TLVTAG.STAIND, "Status indicator" },
			{ TLVTAG.APPID, "Application identifier" },
		};
	}

	public static class SCardServiceValueString
	{
		/// <summary>
		/// Card service data bits. The tests dump a byte of 16 and get the EF.ATR text, while the
		/// EF.DIR text does not appear as its own line.
		/// </summary>
		public static readonly Dictionary<SCardServiceValue, string> table = new Dictionary<SCardServiceValue, string>
		{
			{ SCardServiceValue.GETRECORD, "READ RECORD(S) command" },
			{ SCardServiceValue.CARDNOMF, "Card without MF" },
			{ SCardServiceValue.GETDATA, "GET DATA command" },
			{ SCardServiceValue.READBINARY, "READ BINARY command" },
			{ SCardServiceValue.BERTLVEFATR, "BER-TLV data objects available in EF.ATR" },
			{ SCardServiceValue.BERTLVEFDIR, "BER-TLV data objects available in EF.DIR" },
			{ SCardServiceValue.PARTDFNAME, "partial DF name" },
			{ SCardServiceValue.FULLDFNAME, "full DF name" },
		};
	}
}
