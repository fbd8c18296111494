using System;
using System.Runtime.InteropServices;

namespace BravaRa
{
	public enum DumpWinSCardDetailsOptions
	{
		NONE = 0,
		CONSOLE = 1 << 0,
		STRING = 1 << 1,
		LOGFILE = 1 << 2,
		SCARDINFO = 1 << 3,
		DECODEATR = 1 << 4,
	};
	/// When a device is noted as unsupported the enum indicates the cause of it becoming unsupported.
	/// If the value is 0 then the device is supported.
	public enum UnsupportedReaderReason
	{
		Supported = 0,
		ReaderName = 1,
		DeviceInstanceID = 2,
		DeviceDescription = 4,
		HardwareID = 8,
	};

	[Flags]
	public enum HistroicBytesMask
	{
		/// <summary>
		/// Bit 16 sits well above the field bits 0 to 6, so an invalid-size result can be combined
		/// with whatever fields were already found.
		/// </summary>
		ERR_INVALSZ = (1 << 16),
		TLVOBJ = (1 << 0),
		LCSTATUS = (1 << 1),
		SW1 = (1 << 2),
		SW2 = (1 << 3),
		DATAREF = (1 << 4),
		RFU = (1 << 5),
		PROPFORMAT = (1 << 6),
	};

	public enum LifeCycleStatus
	{
		NOINFO = 0,
		CSTATE = 1,
		ISTATE = 2,
		OSTATE_D = 3,
		OSTATE_A = 4,
		TERM = 5,
		PROPRY = 6
	};

	public enum PROTOMODE
	{
		/// <summary>
		/// Only bits 0 and 3 are defined; bits 1 and 2 are left unused.
		/// </summary>
		ImplicitlyDefine = (1 << 0),
		ProtocolChange = (1 << 3)
	};

	[StructLayout(LayoutKind.Sequential)]
	public struct SCARD_READERSTATE
	{
		public String szReader;
		public IntPtr pvUserData;
		public UInt32 dwCurrentState;
		public UInt32 dwEventState;
		public UInt32 cbAtr;
		/// <summary>
		/// Must stay at 36 bytes so the struct matches the native reader-state layout; the ATR
		/// length actually filled in is given by cbAtr.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public Byte[] rgbAtr;
	};

	[Flags]
	public enum SCardATRMask
	{
		TAIV = 1 << 0,
		TBIV = 1 << 1,
		TCIV = 1 << 2,
		TDIV = 1 << 3,
		HBYTES = 1 << 4,
		EXTRA = 1 << 5,
		TCK = 1 << 6
	};

	public enum SCardDisposition
	{
		SCARD_LEAVE_CARD = 0,
		SCARD_RESET_CARD = 1,
		SCARD_UNPOWER_CARD = 2,
		SCARD_EJECT_CARD = 3
	};

	public enum SCardEBC
	{
		SCARD_EBC_LRC = 0,
		SCARD_EBC_CRC = 1
	};

	enum SCardListReadersOptions
	{
		NONE = 0,
		IS_CARD_PRESENT = 1 << 0,
		IS_SUPPORTED_CARDREADER = 1 << 1,
		BUILD_SCARDATTRIBS = 1 << 2,
	};

	public enum SCardMechanism
	{
		SCARD_M_NOSPECCHAR = 0,
		SCARD_M_CARDSWALLOW = 1,
		SCARD_M_CARDEJECT = 2,
		SCARD_M_CARDCAPTURE = 4
	};

	public enum SCardPower
	{
		SCARD_POWER_DOWN = 0,
		SCARD_COLD_RESET = 1,
		SCARD_WARM_RESET = 2
	};

	public enum SCardPreferredProtocols
	{
		SCARD_PROTOCOL_UNDEFINED = 0x00000000,
		/// <summary>
		/// OPTIMAL, DEFAULT and UNDEFINED all share 0, so converting 0 back to a name cannot tell
		/// them apart.
		/// </summary>
		SCARD_PROTOCOL_OPTIMAL = 0x00000000,
		SCARD_PROTOCOL_DEFAULT = 0x00000000,
		SCARD_PROTOCOL_T0 = 0x00000001,
		SCARD_PROTOCOL_T1 = 0x00000002,
		SCARD_PROTOCOL_RAW = 0x00000004,
		/// <summary>
		/// Tx is 3, T0 or T1, so testing for one protocol needs a mask check rather than equality.
		/// </summary>
		SCARD_PROTOCOL_Tx = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
	};

	public enum SCardPresence
	{
		SCARD_P_NOTPRESENT = 0,
		SCARD_P_NOTSWALLOWED = 1,
		SCARD_P_PRESENT = 2,
		SCARD_P_CONFISCATED = 4
	};

	public enum SCardReaderType
	{
		SCARD_READER_TYPE_UNKNOWN = 0,
		SCARD_READER_TYPE_SERIAL = 0x1,
		SCARD_READER_TYPE_PARALELL = 0x2,
		SCARD_READER_TYPE_KEYBOARD = 0x4,
		SCARD_READER_TYPE_SCSI = 0x8,
		SCARD_READER_TYPE_IDE = 0x10,
		SCARD_READER_TYPE_USB = 0x20,
		SCARD_READER_TYPE_PCMCIA = 0x40,
		SCARD_READER_TYPE_TPM = 0x80,
		SCARD_READER_TYPE_NFC = 0x100,
		SCARD_READER_TYPE_UICC = 0x200,
		/// <summary>
		/// VENDOR is 0xF0, which covers the SCSI, IDE, USB and PCMCIA bits, so a mask test for any
		/// of those also matches VENDOR.
		/// </summary>
		SCARD_READER_TYPE_VENDOR = 0xF0,
	};

	public enum SCardScope
	{
		SCARD_SCOPE_USER = 0,
		SCARD_SCOPE_TERMINAL = 1,
		SCARD_SCOPE_SYSTEM = 2
	};

	public enum SCardServiceValue
	{
		/// <summary>
		/// GETRECORD is 0, so it can never be detected with a mask test; bit 3 is not assigned
		/// here.
		/// </summary>
		GETRECORD = 0,
		CARDNOMF = (1 << 0),
		GETDATA = (1 << 1),
		READBINARY = (1 << 2),
		BERTLVEFATR = (1 << 4),
		BERTLVEFDIR = (1 << 5),
		PARTDFNAME = (1 << 6),
		FULLDFNAME = (1 << 7)
	};

	public enum SCardShareMode
	{
		/// <summary>
		/// These are not a bit series: DIRECT is 3, equal to SHARED | EXCLUSIVE, so compare share
		/// modes for equality, never with flag tests.
		/// </summary>
		SCARD_SHARE_SHARED = 0x00000002,
		SCARD_SHARE_EXCLUSIVE = 0x00000001,
		SCARD_SHARE_DIRECT = 0x00000003,
	};

	public enum SCardState
	{
		/// <summary>
		/// UNAWARE is 0 and so always matches a mask test; check it with equality.
		/// </summary>
		UNAWARE = 0,
		IGNORE = 1,
		CHANGED = 1 << 1,
		UNKNOWN = 1 << 2,
		UNAVAILABLE = 1 << 3,
		EMPTY = 1 << 4,
		PRESENT = 1 << 5,
		ATRMATCH = 1 << 6,
		EXCLUSIVE = 1 << 7,
		INUSE = 1 << 8,
		MUTE = 1 << 9,
		UNPOWERED = 1 << 10
	};

	public enum SCardType
	{
		SCARD_TYPE_UNKNOWN = 0x0,
		SCARD_TYPE_7816ASYNC = 0x1,
		SCARD_TYPE_7816SYNC = 0x2
	};

	/// <summary>
	/// T-L-V Tags
	/// </summary>
	public enum TLVTAG
	{
		UNKNOWN = -1,
		CCODE = 1,                  // CountryCode
		IINO = 2,                   // IssuerIdentificationNumber
		CSDBYTE = 3,                // CardServiceDataByte
		IADATA = 4,                 // InitialAccessData
		CRDISR = 5,                 // CardIssuerSpecificReferenceData
		PREISS = 6,                 // PreIssuingData
		CRDCAP = 7,                 // CardCapabilities
		STAIND = 8,                 // StatusIndicator
		APPID = 15                  // ApplicationIdentifier
	};

	public enum TXNVALTIDefs
	{
		NOADDGBL = 0x00, // No additional data elements are specified by this parameter.
		SECCHAN = 0x88, // Either Secure channel (proximity) according to EN 14443, ISO/IEC 14443, ISO/IEC 15693 or NFCIP-1 or Secure channel (VICC) according to ISO/IEC 10373, ISO/IEC 7810, ISO/IEC 7816
		SECAPDU = 0x8c, // Either Secure channel (APDU) according to EN 14443 and ISO/IEC 14443; or Secure channel (Packet) according to ISO/IEC 18092; or Secure channel (seek) according to ISO/IEC 15693 and NFCIP-1; or Secure channel (VICC) according to ISO/IEC 10373;or Secure channel (proxy) according to ISO/IEC 10373
		LOWIMP = 0x90, // Low impedance according to ISO/IEC 15693 or NFCIP-1
		UICCCLF = 0xA0, // UICC interface according to ETSI TS 102 221; or Contactless interface according to ETSI TS 102 613
		INTCHIP = 0xC0 // Internal chip according to ISO/IEC 7810 and ISO/IEC 7816; or Internal chip according to ISO/IEC 14443, ISO/IEC 15693 and NFCIP-1
	};

	/// <summary>
	/// With Flags set, EXTRA3 (3) equals EXTRA1 | EXTRA2, so these values act as plain numbers and
	/// not as independent bits.
	/// </summary>
	[Flags]
	public enum TlvEntryDefs
	{
		UNKNOWN = 0,
		EXTRA1 = 1,
		EXTRA2 = 2,
		EXTRA3 = 3,
		EXTRA4 = 4,
	};

	[Flags]
	public enum TxnValDefs
	{
		UNKNOWN = 0,
		Y = (1 << 0),
		T = (1 << 1),
		PROTONO = (1 << 2),
		VALUE = (1 << 3),
		DETAILSTR = (1 << 4),
		FI = (1 << 5),
		DI = (1 << 6),
		FMAX = (1 << 7),
		CYCETU = (1 << 8),
		FOURMHZBITS = (1 << 9),
		FMXMHZBITS = (1 << 10),
		SPECPROTO = (1 << 11),
		PROTODEF = (1 << 12),
		PROTOCHNG = (1 << 13),
		VPPVOLTS = (1 << 14),
		VPPMILAMPS = (1 << 15),
		VOLTAGE = (1 << 16),
		CLCKSTOP = (1 << 17),
		BWI = (1 << 18),
		CWI = (1 << 19),
		TAISTR = (1 << 20),
		TAIVOLTS = (1 << 21),
		TAICLOCK = (1 << 22),
		TRMINTVAL = (1 << 23),
	};
}
