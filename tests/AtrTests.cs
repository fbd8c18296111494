/*
 * xUnit tests of ATR decoding, of historical bytes and compact-TLV objects, of the text the dumps
 * produce, of card identification and of the state and error strings. Identification reads and
 * writes the static WinSCard.ATREntries, which is why test parallelization is turned off for the
 * whole assembly. Most checks go through Decode, which asserts success, so a decode failure shows
 * up in the helper rather than as a null reference later.
 */
using System;
using System.Collections.Generic;
using BravaRa;
using SCardInfo;
using SmartCardInfo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaRa.Tests
{
	public class AtrTests
	{
		// TA1, TD1 (T=1), TA2, TD2 (T=1), TA3, TB3, 7 historical bytes (category 0x80), TCK.
		public static readonly byte[] CardATR = { 0x3B, 0x97, 0x96, 0x91, 0x81, 0x31, 0xFE, 0x45,
			0x80, 0x31, 0xF0, 0x73, 0xC0, 0x21, 0x40, 0x08 };

		/// <summary>
		/// params lets a test write the ATR bytes inline; the whole array is passed as the ATR
		/// length.
		/// </summary>
		public static SCardATR Decode(params byte[] atr)
		{
			Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.DecodeATR(atr, (uint)atr.Length, out SCardATR decoded));
			return decoded;
		}

		/// <summary>
		/// Builds an entry with one interface carrying the given ATR and one active applet. The
		/// identification test and the card-info dump test both use it, and the dump assertions
		/// depend on these exact values.
		/// </summary>
		public static SCardInfoEntry CardEntry(byte[] atr)
		{
			SCardInfoEntry entry = new SCardInfoEntry { Category = "PIV", UniqueId = "{6D5B2B6A-1F2E-4C3D-9A8B-7C6D5E4F3A2B}", Manufacturer = "Maker",
				CardSeriesString = "Series 1", PreferredProviderType = "KSP",
				Associations = new List<DllAssociation> { new DllAssociation { AssociationID = "piv.dll", ProviderType = "KSP" } } };
			entry.CardInterfaces.Interfaces.Add(new CardInterface { ATRArray = atr, InterfaceDetails = "contact" });
			entry.CardFeatures.ActiveAppletDefinition.Applets.Add(new SCardAppletInfo { ID = "A000000308", Name = "PIV",
				MaxKeyContainers = 4, SupportedKeySizes = KeySizes.RSA2048 | KeySizes.ECC256 });
			return entry;
		}

		[Fact]
		public void DecodeATR_ReadsInterfaceBytesOnEveryLevelHistoricalBytesAndTCK()
		{
			SCardATR atr = Decode(CardATR);

			Assert.Equal(7, atr.historicalByteSz);
			INTFVAL ta1 = atr.TAiVec[0];
			// The asserted values agree with each other: Fi / Di = 512 / 32 = 16 clock cycles per
			// ETU, and 4,000,000 / 16 = 250,000 bits/s at 4 MHz.
			Assert.Equal(("TA1", 512u, (byte)32, 16u, 250000.0), (ta1.detailStr, ta1.Fi, ta1.Di, ta1.cyclesETU, ta1.FourMHzBits));
			INTFVAL ta2 = atr.TAiVec[1];
			Assert.Equal(("TA2", (byte)1, (byte)8, (byte)0), (ta2.detailStr, ta2.specProto, ta2.protoChange, ta2.protoDef));
			// Index 2 is TA3, the third TA byte, whose 0xFE reads as IFSC 254.
			Assert.Equal("IFSC: 254", atr.TAiVec[2].TAi);
			// Index 0 is TB3, the ATR's only TB byte (0x45); BWI 4 and CWI 5 are its two nibbles.
			Assert.Equal(((byte)4, (byte)5), (atr.TBiVec[0].BWI, atr.TBiVec[0].CWI));
			Assert.Equal(new[] { "TD1", "TD2" }, atr.TDiVec.ConvertAll(v => v.detailStr));
			Assert.Equal(0x80, atr.historicalBytesContent.category);
			Assert.Equal(new[] { TLVTAG.CSDBYTE, TLVTAG.CRDCAP }, atr.historicalBytesContent.TLVEntries.ConvertAll(t => t.tag));
			Assert.Equal((byte)0x08, atr.TCK);
			Assert.Equal(atr.TCK, atr.calculatedChecksum);
			// TCIV is absent from the mask because this ATR has no TC byte.
			Assert.Equal(SCardATRMask.TAIV | SCardATRMask.TBIV | SCardATRMask.TDIV | SCardATRMask.HBYTES | SCardATRMask.TCK, atr.mask);
		}

		[Fact]
		public void DecodeATR_RejectsBadTSAndTooShortATR()
		{
			// 0x3C is neither TS_DIRECT nor TS_INVERSE, so the TS check fails. A single byte is
			// rejected as too short, which gives a different code from a bad TS.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_ATR, WinSCard.DecodeATR(new byte[] { 0x3C, 0x00 }, 2, out _));
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, WinSCard.DecodeATR(new byte[] { 0x3B }, 1, out _));
			// T0 announces more historical bytes than the ATR holds.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR, WinSCard.DecodeATR(new byte[] { 0x3B, 0x05, 0x80 }, 3, out _));
		}

		[Fact]
		public void DecodeHistoricalBytes_DecodesEachCategory()
		{
			// Category 0: TLV objects, then the status indicator in the last three bytes.
			DECHISTBYTES status = Decode(0x3B, 0x06, 0x00, 0x31, 0x80, 0x05, 0x90, 0x00).historicalBytesContent;
			// Category 0: 0x31 0x80 is the card service data object, and the last three bytes 05
			// 90 00 become OSTATE_A, SW1 0x90 and SW2 0x00.
			Assert.Equal((LifeCycleStatus.OSTATE_A, (byte)0x90, (byte)0x00), (status.LCSStatus, status.SW1, status.SW2));
			Assert.Equal(TLVTAG.CSDBYTE, status.TLVEntries[0].tag);
			// Category 0x10 takes the next byte as a data reference.
			Assert.Equal(HistroicBytesMask.DATAREF, Decode(0x3B, 0x02, 0x10, 0x42).historicalBytesContent.mask);
			Assert.Equal((byte)0x42, Decode(0x3B, 0x02, 0x10, 0x42).historicalBytesContent.dataRef);
			// Category 0x81 is marked RFU.
			Assert.Equal(HistroicBytesMask.RFU, Decode(0x3B, 0x01, 0x81).historicalBytesContent.mask);
			// A first byte outside the known categories becomes quoted text, with '.' for the
			// non-printable 0x01.
			Assert.Equal("\"AB.\"", Decode(0x3B, 0x04, 0x41, 0x42, 0x01, 0x5A).historicalBytesContent.proprietaryFormat);

			// Category 0 without room for the status indicator.
			SCardATR tooShort = new SCardATR();
			// Called directly with two bytes of category 0, which leave no room for the three
			// status bytes. The call still stores the content object with ERR_INVALSZ on the ATR
			// it was passed.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_VALUE, WinSCard.DecodeHistoricalBytes(tooShort, new byte[] { 0x00, 0x01 }, 2));
			Assert.Equal(HistroicBytesMask.ERR_INVALSZ, tooShort.historicalBytesContent.mask);
		}

		[Fact]
		public void BuildTLVEntry_DecodesCardCapabilitiesAndFailsPastTheEnd()
		{
			TLVENTRY entry = new TLVENTRY();
			// Tag byte 0x73 announces three value bytes, which are read from index 1 onward. Here
			// they are 0xC0 0x21 0x42, giving CRDCAP and the three extra fields.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.BuildTLVEntry(0x73, new byte[] { 0x73, 0xC0, 0x21, 0x42 }, 1, entry));
			Assert.Equal((TLVTAG.CRDCAP, (byte)1, (byte)0, (byte)3), (entry.tag, entry.extra1, entry.extra2, entry.extra3));
			// Only one byte follows the tag, where three are announced, so reading past the end
			// fails.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR, WinSCard.BuildTLVEntry(0x73, new byte[] { 0x73, 0xC0 }, 1, new TLVENTRY()));
		}

		[Fact]
		public void DumpSCardATR_DescribesEveryPartAndFlagsAWrongChecksum()
		{
			string dump = DumpInfo.DumpSCardATRToString(Decode(CardATR));

			Assert.Contains("TS    = 0x3B - (Direct Convention)", dump);
			Assert.Contains("TA(1) = 0x96 - Fi = 512, Di = 32", dump);
			Assert.Contains("250000 bits/s at 4.00 MHz", dump);
			Assert.Contains("TD(1) = 0x91 - Y(i+1)=b1001,Protocol T=1", dump);
			Assert.Contains("TA(3) = 0xFE - IFSC: 254", dump);
			Assert.Contains("TB(3) = 0x45 - Block Waiting Integer: 4", dump);
			Assert.Contains("Historical Bytes(7):", dump);
			Assert.Contains("(compact TLV data object)", dump);
			Assert.Contains("TCK   = 0x08 - correct checksum", dump);

			// The shared CardATR is cloned so that other tests still see it intact. Byte 15 is
			// TCK, so 0x09 differs from the computed 0x08.
			byte[] wrong = (byte[])CardATR.Clone();
			wrong[15] = 0x09;
			Assert.Contains("WRONG CHECKSUM expected 0x08", DumpInfo.DumpSCardATRToString(Decode(wrong)));
		}

		[Fact]
		public void DumpSCardATR_DescribesBothTA2ModeBits()
		{
			// TA2 = 0x81: unable to change mode, parameters from the interface bytes.
			string dump = DumpInfo.DumpSCardATRToString(Decode(CardATR));
			Assert.Contains("TA(2) = 0x81 - Protocol to be used in spec mode: T= 1 - Unable to change between negotiable and specific mode - Transmission parameters defined by the interface bytes", dump);

			// TA2 = 0x11: capable to change mode, parameters implicitly defined.
			string other = DumpInfo.DumpSCardATRToString(Decode(0x3B, 0x80, 0x91, 0x11, 0x01, 0x01));
			Assert.Contains("TA(2) = 0x11 - Protocol to be used in spec mode: T= 1 - Capable to change between negotiable and specific mode - Transmission parameters implicitly defined", other);
		}

		[Fact]
		public void DumpTlvObject_NamesEachCardServiceBit()
		{
			// 0x10 = 16 sets only the EF.ATR bit. The trailing newline in DoesNotContain checks
			// that EF.DIR is not listed on a line of its own.
			string dump = DumpInfo.DumpTlvObjectToString(new TLVENTRY { tag = TLVTAG.CSDBYTE, len = 1, value = new byte[] { 0x10 } });
			Assert.Contains("Card service data byte: 16", dump);
			Assert.Contains("BER-TLV data objects available in EF.ATR", dump);
			Assert.DoesNotContain("EF.DIR\n", dump);

			// Country code bytes print as spaced hex pairs.
			Assert.Contains("Country Code: 34 39", DumpInfo.DumpTlvObjectToString(new TLVENTRY { tag = TLVTAG.CCODE, len = 2, value = new byte[] { 0x34, 0x39 } }));
		}

		[Fact]
		public void Dumps_GiveTheErrorMarkerForANullArgument()
		{
			// Each string dump returns this marker for a null argument instead of throwing.
			Assert.Equal("### ERROR ###", DumpInfo.DumpSCardATRToString(null));
			Assert.Equal("### ERROR ###", DumpInfo.DumpTlvObjectToString(null));
			Assert.Equal("### ERROR ###", DumpInfo.DumpSCardInfoToString(null));
			Assert.Equal("### ERROR ###", DumpInfo.DumpSCardReaderAttribsToString(null));
			Assert.Equal("### ERROR ###", DumpInfo.TDnDumpToString(null, 1));
		}

		[Fact]
		public void DumpSCardInfo_ListsTheRegisteredCard()
		{
			string dump = DumpInfo.DumpSCardInfoToString(CardEntry(CardATR));

			// Values come from CardEntry. The ATR prints as upper-case spaced hex, and the key
			// sizes use the [Flags] enum's comma-joined names.
			Assert.Contains("Unique ID:               {6D5B2B6A-1F2E-4C3D-9A8B-7C6D5E4F3A2B}", dump);
			Assert.Contains("ATR:     3B 97 96 91 81 31 FE 45 80 31 F0 73 C0 21 40 08", dump);
			Assert.Contains("Key Sizes:       RSA2048, ECC256", dump);
			Assert.Contains("piv.dll (KSP)", dump);
		}

		[Fact]
		public void DumpSCardReaderAttribs_DumpsAReaderWithoutCard()
		{
			DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
			SCardReaderAttribs attribs = new SCardReaderAttribs { CardReaderName = "Reader 0" };

			// STRING sends the text to container.dumpString. A reader with no card shows an
			// unknown channel, no presence, an ATR of size 0 and no registered information.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, DumpInfo.DumpSCardReaderAttribs(attribs,
				DumpWinSCardDetailsOptions.STRING | DumpWinSCardDetailsOptions.SCARDINFO, ref container));
			Assert.Contains("Channel ID:           Unknown", container.dumpString);
			Assert.Contains("Card Presence:        (0) - Not present", container.dumpString);
			Assert.Contains("No special characteristics", container.dumpString);
			Assert.Contains("RAW ATR (Size 0): Currently Unavailable", container.dumpString);
			Assert.Contains("No Additional Smart Card Information registered", container.dumpString);
		}

		[Fact]
		public void IdentifyCardType_FindsTheRegisteredCardOnly()
		{
			WinSCard.ATREntries = null;
			// With no entries registered, the call returns this warning code before any comparison
			// is made.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES, WinSCard.IdentifyCardType(CardATR, (uint)CardATR.Length, out _));

			SCardInfoEntry entry = CardEntry(CardATR);
			// A non-matching entry comes first, so a match must be found past it. Assert.Same then
			// checks that the registered object itself is returned.
			WinSCard.ATREntries = new List<ISCardInfo> { CardEntry(new byte[] { 0x3B, 0x00 }), entry };
			Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.IdentifyCardType(CardATR, (uint)CardATR.Length, out ISCardInfo found));
			Assert.Same(entry, found);

			// An unknown ATR returns UNKNOWN_CARD and sets found to null.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD, WinSCard.IdentifyCardType(new byte[] { 0x3B, 0x01 }, 2, out found));
			Assert.Null(found);
			// Resets the static list so that no other test starts with these entries.
			WinSCard.ATREntries = null;
		}

		[Fact]
		public void StateAndErrorStrings()
		{
			// Set state flags are joined with ", ", and UNAWARE alone gives null rather than an
			// empty string.
			Assert.Equal("Present, In Use", WinSCard.SCardStateToString(SCardState.PRESENT | SCardState.INUSE));
			Assert.Null(WinSCard.SCardStateToString(SCardState.UNAWARE));
			Assert.Equal(new List<string> { "Empty", "Mute" }, WinSCard.SCardStateToStringList(SCardState.EMPTY | SCardState.MUTE));
			Assert.Equal("USB", WinSCard.SCardReadTypeToString(SCardReaderType.SCARD_READER_TYPE_USB));
			Assert.Equal("WinSCard Error Code: No Smart Card Info Entries available",
				WinSCard.WinScardErrorString(SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES));
			Assert.Equal("WinSCard Error Code: The smart card service is not running.",
				WinSCard.WinScardErrorString(SCardFunctionReturnCodes.SCARD_E_NO_SERVICE));
			// An int code falls back to the Win32Exception message with the "WinSCard: " prefix,
			// unlike the "WinSCard Error Code: " text used for the enumeration codes above.
			Assert.Equal("WinSCard: " + new System.ComponentModel.Win32Exception(2).Message, WinSCard.WinScardErrorString(2));
		}
	}
}
