using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BravaRa
{
	/// <summary>
	/// Return codes of the smart card API (the P/Invoke return type), with the Windows values.
	/// The two SCARD_W_ codes at the end are this library's own and lie outside the Windows range.
	/// </summary>
	public enum SCardFunctionReturnCodes : uint
	{
		SCARD_S_SUCCESS = 0x00000000,
		SCARD_E_REQUEST_NOT_SUPPORTED = 0x00000032,	// ERROR_NOT_SUPPORTED: the reader lacks the attribute
		SCARD_F_INTERNAL_ERROR = 0x80100001,
		SCARD_E_CANCELLED = 0x80100002,
		SCARD_E_INVALID_HANDLE = 0x80100003,
		SCARD_E_INVALID_PARAMETER = 0x80100004,
		SCARD_F_WAITED_TOO_LONG = 0x80100007,
		SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
		SCARD_E_UNKNOWN_READER = 0x80100009,
		SCARD_E_TIMEOUT = 0x8010000A,
		SCARD_E_UNKNOWN_CARD = 0x8010000D,
		SCARD_E_PROTO_MISMATCH = 0x8010000F,
		SCARD_E_INVALID_VALUE = 0x80100011,
		SCARD_E_SYSTEM_CANCELLED = 0x80100012,
		SCARD_F_UNKNOWN_ERROR = 0x80100014,
		SCARD_E_INVALID_ATR = 0x80100015,
		SCARD_E_READER_UNAVAILABLE = 0x80100017,
		SCARD_E_READER_UNSUPPORTED = 0x8010001A,
		SCARD_E_NO_SERVICE = 0x8010001D,
		SCARD_E_SERVICE_STOPPED = 0x8010001E,
		SCARD_E_UNEXPECTED = 0x8010001F,
		SCARD_E_UNSUPPORTED_FEATURE = 0x80100022,
		SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
		SCARD_W_UNRESPONSIVE_CARD = 0x80100066,
		SCARD_W_REMOVED_CARD = 0x80100069,
		SCARD_W_NO_CARD_INFO_ENTRIES = 0x80100F01,
		SCARD_W_POTENTIAL_REDIRECTION_DETECTED = 0x80100F02,
	};

	public class SCardException : Exception
	{
		public SCardFunctionReturnCodes returnCode;

		public SCardException(string message, SCardFunctionReturnCodes code) : base(message)
		{
			returnCode = code;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SCARD_IO_REQUEST
	{
		public uint dwProtocol;
		public uint cbPciLength;
	};

	/// <summary>
	/// Card state reported by SCardStatus.
	/// </summary>
	public enum SCardReaderState : uint
	{
		SCARD_UNKNOWN = 0,
		SCARD_ABSENT = 1,
		SCARD_PRESENT = 2,
		SCARD_SWALLOWED = 3,
		SCARD_POWERED = 4,
		SCARD_NEGOTIABLE = 5,
		SCARD_SPECIFIC = 6
	};

	/// <summary>
	/// SCARD_ATTR_* identifiers: (attribute class &lt;&lt; 16) | tag, as Windows defines them.
	/// </summary>
	public static class SCardAtrributes
	{
		public const uint SCARD_ATTR_VENDOR_NAME = 0x00010100;
		public const uint SCARD_ATTR_VENDOR_IFD_TYPE = 0x00010101;
		public const uint SCARD_ATTR_VENDOR_IFD_VERSION = 0x00010102;
		public const uint SCARD_ATTR_VENDOR_IFD_SERIAL_NO = 0x00010103;
		public const uint SCARD_ATTR_CHANNEL_ID = 0x00020110;
		public const uint SCARD_ATTR_PROTOCOL_TYPES = 0x00030120;
		public const uint SCARD_ATTR_DEFAULT_CLK = 0x00030121;
		public const uint SCARD_ATTR_MAX_CLK = 0x00030122;
		public const uint SCARD_ATTR_DEFAULT_DATA_RATE = 0x00030123;
		public const uint SCARD_ATTR_MAX_DATA_RATE = 0x00030124;
		public const uint SCARD_ATTR_MAX_IFSD = 0x00030125;
		public const uint SCARD_ATTR_POWER_MGMT_SUPPORT = 0x00040131;
		public const uint SCARD_ATTR_CHARACTERISTICS = 0x00060150;
		public const uint SCARD_ATTR_CURRENT_PROTOCOL_TYPE = 0x00080201;
		public const uint SCARD_ATTR_CURRENT_CLK = 0x00080202;
		public const uint SCARD_ATTR_CURRENT_F = 0x00080203;
		public const uint SCARD_ATTR_CURRENT_D = 0x00080204;
		public const uint SCARD_ATTR_CURRENT_N = 0x00080205;
		public const uint SCARD_ATTR_CURRENT_W = 0x00080206;
		public const uint SCARD_ATTR_CURRENT_IFSC = 0x00080207;
		public const uint SCARD_ATTR_CURRENT_IFSD = 0x00080208;
		public const uint SCARD_ATTR_CURRENT_BWT = 0x00080209;
		public const uint SCARD_ATTR_CURRENT_CWT = 0x0008020A;
		public const uint SCARD_ATTR_CURRENT_EBC_ENCODING = 0x0008020B;
		public const uint SCARD_ATTR_ICC_PRESENCE = 0x00090300;
		public const uint SCARD_ATTR_ICC_INTERFACE_STATUS = 0x00090301;
		public const uint SCARD_ATTR_ATR_STRING = 0x00090303;
		public const uint SCARD_ATTR_ICC_TYPE_PER_ATR = 0x00090304;
		public const uint SCARD_ATTR_DEVICE_UNIT = 0x7FFF0001;
		public const uint SCARD_ATTR_DEVICE_FRIENDLY_NAME_A = 0x7FFF0003;
	}

	/// <summary>
	/// TS values and the interface byte presence masks: a mask has every bit set but the one that
	/// announces its byte in T0 / TDi, so (TDi | MASK) == 255 tests that bit.
	/// </summary>
	public static class SCardATRConstants
	{
		public const byte TS_DIRECT = 0x3B;
		public const byte TS_INVERSE = 0x3F;
		public const byte TAMASK = 0xEF;
		public const byte TBMASK = 0xDF;
		public const byte TCMASK = 0xBF;
		public const byte TDMASK = 0x7F;
	}

	/// <summary>
	/// One interface byte (TAi, TBi, TCi or TDi) and what DecodeATR derives from it.
	/// </summary>
	public class INTFVAL
	{
		public byte T;
		public int protocolNo;
		public byte value;
		public string detailStr;
		public TxnValDefs mask;
		public byte Y;
		public uint Fi;
		public byte Di;
		public double FMax;
		public uint cyclesETU;
		public double FourMHzBits;
		public double FMaxMHzBits;
		public byte specProto;
		public byte protoChange;
		public byte protoDef;
		public byte TAiVolts;
		public byte TAiClockStop;
		public string TAi;
		public byte VPPVolts;
		public byte VPPMilamps;
		public byte BWI;
		public byte CWI;

		public INTFVAL(byte T, int protocolNo, byte value, string detailStr)
		{
			this.T = T;
			this.protocolNo = protocolNo;
			this.value = value;
			this.detailStr = detailStr;
		}
	}

	/// <summary>
	/// One compact-TLV object of the historical bytes.
	/// </summary>
	public class TLVENTRY
	{
		public TlvEntryDefs mask;
		public TLVTAG tag;
		public byte len;
		public byte[] value;
		public byte extra1;
		public byte extra2;
		public byte extra3;
	}

	/// <summary>
	/// The historical bytes decoded by their category indicator byte.
	/// </summary>
	public class DECHISTBYTES
	{
		public byte category;
		public byte LCS;
		public byte SW1;
		public byte SW2;
		public LifeCycleStatus LCSStatus;
		public List<TLVENTRY> TLVEntries;
		public HistroicBytesMask mask;
		public byte dataRef;
		public string proprietaryFormat;
	}

	/// <summary>
	/// A decoded ATR. An ATR holds at most 15 historical bytes and 33 bytes in all.
	/// </summary>
	public class SCardATR
	{
		public byte TS;
		public byte T0;
		public byte TDi;
		public byte TAi;
		public int protocolNo;
		public byte TCK;
		public byte Y1;
		public byte historicalByteSz;
		public byte[] historicalBytes = new byte[15];
		public DECHISTBYTES historicalBytesContent;
		public char[] extra = new char[33];
		public int extraSz;
		public byte calculatedChecksum;
		public SCardATRMask mask;
		public List<INTFVAL> TAiVec;
		public List<INTFVAL> TBiVec;
		public List<INTFVAL> TCiVec;
		public List<INTFVAL> TDiVec;
	}

	/// <summary>
	/// Receives the text of a dump made with DumpWinSCardDetailsOptions.STRING.
	/// </summary>
	public class DumpWinSCardDetailsContainer
	{
		public string dumpString;
	}
}
