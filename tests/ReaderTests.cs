/*
 * Exercises WinSCard's reader-listing, card-query, waiting and connection helpers against a
 * readers file named by the WINSCARD_READERS environment variable. The constructor snapshots the
 * file's text, and Dispose writes it back and resets the static WinSCardConfig switches and
 * WinSCard.ATREntries, so each test starts from the same readers and settings. A test changes the
 * host by rewriting the file through WriteFile or Edit, or by moving it away so the service looks
 * stopped. It then asserts the return codes and outputs of the calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BravaRa;
using HSUtils;
using SCardInfo;
using SmartCardInfo;
using Xunit;

namespace BravaRa.Tests
{
	/// <summary>
	/// The reader jobs, run on the Windows host stand-in (stubs/winscard) over the test copy of its
	/// readers.conf, which each test may edit and which is restored after it.
	/// </summary>
	public class ReaderTests : IDisposable
	{
		/// <summary>
		/// These names match reader blocks in the file; the tests expect Reader0 to hold a card and
		/// Reader1 to be empty.
		/// </summary>
		const string Reader0 = "Brava USB Reader 0";
		const string Reader1 = "Brava USB Reader 1";
		const string UICCReader = "Microsoft UICC ISO Reader 0";
		/// <summary>
		/// Instance ID the file gives Reader0; UpdateDeviceInfo must report it, and its length plus
		/// one as DevInstIDSz.
		/// </summary>
		const string Reader0Instance = "USB\\VID_0B97&PID_7762\\5&1A2B3C4D&0&1";
		/// <summary>
		/// Text form of AtrTests.CardATR as the ATR string calls return it: 16 uppercase hex bytes
		/// separated by single spaces.
		/// </summary>
		const string CardATRString = "3B 97 96 91 81 31 FE 45 80 31 F0 73 C0 21 40 08";
		const SCardFunctionReturnCodes Success = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

		/// <summary>
		/// Path.GetFullPath throws if the variable is unset, so every test fails in construction.
		/// The path is resolved once, so later moves and rewrites name the same file.
		/// </summary>
		readonly string path = Path.GetFullPath(Environment.GetEnvironmentVariable("WINSCARD_READERS"));
		readonly string original;

		public ReaderTests()
		{
			// xunit creates a new instance for each test, so each test takes its own snapshot
			// before it edits anything.
			original = File.ReadAllText(path);
		}

		public void Dispose()
		{
			WriteFile(original);
			// These settings are static, so without this reset a denied list or skip flag would
			// carry into the next test.
			WinSCardConfig.DeniedReaderList = null;
			WinSCardConfig.SkipSupportedReaderHardwareChecks = false;
			WinSCardConfig.DisableUpdateDeviceInfoChecks = false;
			WinSCard.ATREntries = null;
		}

		// Replaced whole, so the stand-in never reads a half-written file.
		void WriteFile(string text)
		{
			File.WriteAllText(path + ".new", text);
			// Passing true lets the rename replace the existing file; the temporary .new file no
			// longer exists afterwards.
			File.Move(path + ".new", path, true);
		}

		void Edit(string from, string to)
		{
			string text = File.ReadAllText(path);
			// Failing here, when the expected text is absent, stops a test from running against an
			// unedited file. Replace changes every occurrence, not just the first.
			Assert.Contains(from, text);
			WriteFile(text.Replace(from, to));
		}

		static IntPtr EstablishContext()
		{
			// Asserting success means each caller gets a usable system-scope context.
			Assert.Equal(Success, WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr context));
			return context;
		}

		[Fact]
		public void GetListOfSmartCardReaders_ListsAllReadersOrThoseWithACard()
		{
			List<string> names = null;
			// The list is passed in null and filled on return, in the order the readers appear in
			// the file.
			Assert.Equal(Success, WinSCard.GetListOfSmartCardReaders(ref names));
			Assert.Equal(new[] { Reader0, Reader1, UICCReader }, names);

			// With true, only readers holding a card are listed, so the empty Reader1 drops out.
			Assert.Equal(Success, WinSCard.GetListOfSmartCardReaders(ref names, true));
			Assert.Equal(new[] { Reader0, UICCReader }, names);

			// A file holding only the windows line has no readers. The call then fails but still
			// leaves an empty list rather than null.
			WriteFile("windows 10.0.19045 workstation\n");
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE, WinSCard.GetListOfSmartCardReaders(ref names));
			Assert.Empty(names);
		}

		[Fact]
		public void GetListOfSupportedSmartCardReaders_AppliesTheDeniedListTheHardwareChecksAndTheSkipSetting()
		{
			List<string> names = null;
			// Without the card flag, the hardware checks alone remove the UICC reader.
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref names, false));
			Assert.Equal(new[] { Reader0, Reader1 }, names);

			// The entries match part of a name, ignoring case: "usb reader 1" removes Reader1,
			// while the empty entry leaves Reader0 in place.
			WinSCardConfig.DeniedReaderList = new List<string> { "", "usb reader 1" };
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref names, false));
			Assert.Equal(new[] { Reader0 }, names);

			// Skipping the hardware checks brings the UICC reader back, while Reader1 stays out.
			WinSCardConfig.SkipSupportedReaderHardwareChecks = true;
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref names, true));
			Assert.Equal(new[] { Reader0, UICCReader }, names);
		}

		[Theory]
		[InlineData("Microsoft UICC ISO Reader 1", "USB\\X\\1", "USB Reader", "USB\\X")]
		[InlineData("Windows Hello for Business 1", "USB\\X\\1", "USB Reader", "USB\\X")]
		[InlineData("Plain Reader", "SWD\\UICC\\ISO7816_1", "USB Reader", "USB\\X")]
		[InlineData("Plain Reader", "USB\\X\\1", "UICC ISO Device", "USB\\X")]
		[InlineData("Plain Reader", "USB\\X\\1", "USB Reader", "root\\uicciso")]
		public void IsSupportedSmartCardReader_RefusesAReaderOnAnyUICCMark(string name, string instance, string description, string hardware)
		{
			// Appends a reader block with two hardware lines. Each row puts a UICC mark in one
			// field only: the name, the instance, the description or the second hardware ID. The
			// last row shows the hardware match ignores case.
			WriteFile(original + $"\nreader {name}\ninstance {instance}\ndescription {description}\nhardware USB\\Y\nhardware {hardware}\n");
			// Starting true shows that the call itself clears the flag; the properties still come
			// back with both hardware IDs in file order.
			bool supported = true;

			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED,
				WinSCard.IsSupportedSmartCardReader(EstablishContext(), name, ref supported, out var properties));
			Assert.False(supported);
			Assert.Equal(new List<string> { "USB\\Y", hardware }, properties[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID]);
		}

		[Theory]
		[InlineData("6.1.7601 workstation", true)]
		[InlineData("6.1.7601 server", false)]
		public void IsSupportedSmartCardReader_RunsTheHardwareChecksFromWindows8OrOnAServer(string windows, bool uiccListed)
		{
			// Replaces the file's windows line: the 6.1 workstation row keeps the UICC reader
			// listed, and the 6.1 server row drops it.
			Edit("windows 10.0.19045 workstation", "windows " + windows);
			List<string> names = null;

			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref names, true));
			Assert.Equal(uiccListed, names.Contains(UICCReader));
		}

		[Fact]
		public void GetListOfSupportedSmartCardReaders_KeepsAReaderWithoutInstanceIDAsPossibleRedirection()
		{
			// With Reader1's instance line removed, the call returns the redirection warning yet
			// reports the reader supported, with no properties.
			Edit("instance USB\\VID_0B97&PID_7762\\5&1A2B3C4D&0&2\n", "");
			bool supported = false;
			Assert.Equal(SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED,
				WinSCard.IsSupportedSmartCardReader(EstablishContext(), Reader1, ref supported, out var properties));
			Assert.True(supported);
			Assert.Null(properties);

			// The dictionary overload still keeps such a reader, giving it an instance string of
			// "PRD_SCRDR\" plus the name and no numeric DevInstID.
			Dictionary<string, SCardReaderAttribs> readers = null;
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref readers, false));
			Assert.Equal("PRD_SCRDR\\" + Reader1, readers[Reader1].StrDevInstID);
			Assert.Null(readers[Reader1].DevInstID);
		}

		[Fact]
		public void GetListOfSupportedSmartCardReaders_ReadsAttributesDecodesTheATRAndIdentifiesTheCard()
		{
			SCardInfoEntry card = AtrTests.CardEntry(AtrTests.CardATR);
			// ATREntries is the card list used to identify a card by its ATR; the same object must
			// come back as CardInfo.
			WinSCard.ATREntries = new List<ISCardInfo> { card };
			Dictionary<string, SCardReaderAttribs> readers = null;

			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref readers, true));
			// With the card flag, only Reader0 is listed.
			Assert.Equal(new[] { Reader0 }, readers.Keys);
			SCardReaderAttribs attribs = readers[Reader0];
			Assert.Equal((0x20u, Reader0Instance), (attribs.CrdRdrTypeID, attribs.StrDevInstID));
			Assert.Equal("USB Smart Card Reader", attribs.HardwareProperties[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC]);
			Assert.Equal(("Brava", "BR-100 USB", "00000000", "1.2.10"),
				(attribs.VendorName, attribs.VendorIFDType, attribs.VendorIFDSerialNo, attribs.VendorIFDVersionString));
			Assert.Equal((0x20u, 1u, "Brava USB Reader"), (attribs.DataChannel, attribs.ChannelNumber, attribs.CrdRdrFriendlyName));
			Assert.Equal((false, true, true, true), (attribs.CurrentProtocolTypeT0, attribs.CurrentProtocolTypeT1,
				attribs.SupportedProtocolTypeT0, attribs.SupportedProtocolTypeT1));
			Assert.Equal(((byte)2, 4u, 254u), (attribs.CardPresence, attribs.BlockWaitingTime, attribs.CurByteSzInfoCardSz));
			Assert.Equal(AtrTests.CardATR, attribs.RawCardATR);
			Assert.Equal(CardATRString, attribs.ATRString);
			// The decoded TCK byte must equal the checksum the decoder computes over the ATR.
			Assert.Equal(attribs.DecodedCardATR.TCK, attribs.DecodedCardATR.calculatedChecksum);
			Assert.Same(card, attribs.CardInfo);
		}

		[Fact]
		public void DumpSCardReaderAttribs_DumpsAReaderFromTheHost()
		{
			// Changes one attribute value from 0 to 2; the dump then shows "Card ejection
			// mechanism" instead of "No special characteristics".
			Edit("attr 0x00060150 0", "attr 0x00060150 2");
			WinSCard.ATREntries = new List<ISCardInfo> { AtrTests.CardEntry(AtrTests.CardATR) };
			Dictionary<string, SCardReaderAttribs> readers = null;
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReaders(ref readers, true));
			DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();

			// The STRING flag is what fills container.dumpString, which the checks below read.
			Assert.Equal(Success, DumpInfo.DumpSCardReaderAttribs(readers[Reader0], DumpWinSCardDetailsOptions.STRING |
				DumpWinSCardDetailsOptions.LOGFILE | DumpWinSCardDetailsOptions.DECODEATR | DumpWinSCardDetailsOptions.SCARDINFO, ref container));
			string dump = container.dumpString;
			Assert.Contains("Channel ID:           USB - Port No: 1", dump);
			Assert.Contains("Card ejection mechanism", dump);
			Assert.DoesNotContain("No special characteristics", dump);
			Assert.Contains("RAW ATR (Size 16): " + CardATRString, dump);
			Assert.Contains("[Decoded ATR]\nTS    = 0x3B", dump);
			Assert.Contains("Unique ID:               {6D5B2B6A-1F2E-4C3D-9A8B-7C6D5E4F3A2B}", dump);
		}

		[Fact]
		public void GetListOfSupportedSmartCardReadersWithSpecificCardPresent_FindsTheReaderByATRStringOrBytes()
		{
			List<string> names = null;
			// ATR strings are matched ignoring case, so the lowercase text finds Reader0; the "3B
			// 00" entry matches no reader and adds nothing.
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReadersWithSpecificCardPresent(ref names,
				new List<string> { "3B 00", CardATRString.ToLower() }));
			Assert.Equal(new[] { Reader0 }, names);
			// When no reader holds any listed ATR, the call fails with no readers available.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE,
				WinSCard.GetListOfSupportedSmartCardReadersWithSpecificCardPresent(ref names, new List<string> { "3B 02 14 50" }));

			Dictionary<string, byte[]> entries = null;
			// The byte overload returns a map from reader name to ATR, holding only the readers
			// that matched.
			Assert.Equal(Success, WinSCard.GetListOfSupportedSmartCardReadersWithSpecificCardPresent(ref entries,
				new List<byte[]> { new byte[] { 0x3B, 0x00 }, AtrTests.CardATR }));
			Assert.Equal(AtrTests.CardATR, entries[Reader0]);
			Assert.Single(entries);
		}

		[Fact]
		public void IsSmartCardPresent_TellsAPresentAnEmptyAndAMuteCard()
		{
			bool present = false;
			Assert.Equal(Success, WinSCard.IsSmartCardPresent(Reader0, ref present));
			Assert.True(present);
			Assert.Equal(Success, WinSCard.IsSmartCardPresent(Reader1, ref present));
			Assert.False(present);

			// Adding a mute line to the card's block keeps a card in the reader, but
			// IsSmartCardPresent then reports false while still succeeding.
			Edit("protocol 2\n", "protocol 2\nmute\n");
			// Starting true proves that the call sets the flag rather than leaving it.
			present = true;
			Assert.Equal(Success, WinSCard.IsSmartCardPresent(Reader0, ref present));
			Assert.False(present);
		}

		[Fact]
		public void GetSmartCardATR_GivesTheCardsATROrNoneForAnEmptyReader()
		{
			Assert.Equal(Success, WinSCard.GetSmartCardATR(Reader0, out byte[] atr, out uint size));
			Assert.Equal(AtrTests.CardATR, atr);
			Assert.Equal(16u, size);
			Assert.Equal(Success, WinSCard.GetSmartCardATRString(Reader0, out string text));
			Assert.Equal(CardATRString, text);

			// An empty reader succeeds with a null string; only an unknown reader name gives an
			// error code.
			Assert.Equal(Success, WinSCard.GetSmartCardATRString(Reader1, out text));
			Assert.Null(text);
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER, WinSCard.GetSmartCardATR("No Such Reader", out atr, out size));
		}

		[Fact]
		public async Task WaitForCardReaderStateChange_ReturnsOnceACardIsPutIn()
		{
			// Runs on a pool thread because the call blocks for up to 10000 ms; after 300 ms it
			// must still be waiting, since Reader1 is empty.
			Task<SCardFunctionReturnCodes> wait = Task.Run(() => WinSCard.WaitForCardReaderStateChange(Reader1, SCardState.PRESENT, 10000));
			await Task.Delay(300);
			Assert.False(wait.IsCompleted);

			// Inserting card and protocol lines into Reader1's block should end the wait. WhenAny
			// with a 5000 ms delay stops a broken wait from hanging the test for the full timeout.
			Edit("reader " + Reader1 + "\n", "reader " + Reader1 + "\ncard 3B 00\nprotocol 1\n");
			Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
			Assert.Equal(Success, await wait);
		}

		[Fact]
		public async Task WaitForSmartCardService_WaitsForTheServiceToRun()
		{
			// A zero timeout still succeeds while the file is present.
			Assert.Equal(Success, WinSCard.WaitForSmartCardService(0));

			// Moving the file away makes the service look stopped, so a 100 ms wait times out.
			File.Move(path, path + ".stopped");
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_TIMEOUT, WinSCard.WaitForSmartCardService(100));

			// The wait starts before the file returns; restoring it after 200 ms must release the
			// wait within its 5000 ms.
			Task<SCardFunctionReturnCodes> wait = Task.Run(() => WinSCard.WaitForSmartCardService(5000));
			await Task.Delay(200);
			File.Move(path + ".stopped", path);
			Assert.Equal(Success, await wait);
		}

		[Fact]
		public void SCardManageContextValidityAndEstablishment_ReestablishesTheContextOnceTheServiceRuns()
		{
			IntPtr context = EstablishContext();
			bool waitForService = false;
			Assert.Equal(Success, WinSCard.SCardReleaseContext(context));

			File.Move(path, path + ".stopped");
			// With the service stopped, one attempt of 100 ms returns SCARD_F_WAITED_TOO_LONG and
			// sets waitForService.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_F_WAITED_TOO_LONG,
				WinSCard.SCardManageContextValidityAndEstablishment(ref context, ref waitForService, 1, 100));
			Assert.True(waitForService);

			// Restores the file after 300 ms while the call below blocks, allowing up to three
			// attempts of 5000 ms each.
			Task.Delay(300).ContinueWith(_ => File.Move(path + ".stopped", path));
			waitForService = false;
			Assert.Equal(Success, WinSCard.SCardManageContextValidityAndEstablishment(ref context, ref waitForService, 3, 5000));
			Assert.Equal(Success, WinSCard.SCardIsValidContext(context));
			WinSCard.SCardReleaseContext(context);
		}

		[Fact]
		public void InitWinSCardConnectionAndRunRequestProcessor_HandsTheConnectedCardToTheProcessor()
		{
			SCardReaderAttribs attribs = new SCardReaderAttribs { CardReaderName = Reader0 };
			SCARD_IO_REQUEST seenProtocol = default;
			object seenArgs = null;

			// The processor receives the context, the card handle, the I/O request for the
			// connected protocol and the object passed as the last argument.
			Assert.Equal(Success, WinSCard.InitWinSCardConnectionAndRunRequestProcessor(Reader0,
				(ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) =>
				{
					seenProtocol = proto;
					seenArgs = args;
					return attribs.UpdateSmartCardDetails(hContext, hCard);
				}, "args"));
			// T1 is expected, with cbPciLength 8, the size of SCARD_IO_REQUEST's two 32-bit
			// fields.
			Assert.Equal(((uint)SCardPreferredProtocols.SCARD_PROTOCOL_T1, 8u), (seenProtocol.dwProtocol, seenProtocol.cbPciLength));
			Assert.Equal("args", seenArgs);
			Assert.Equal(CardATRString, attribs.ATRString);
			Assert.Equal("Brava", attribs.VendorName);

			// The processor's own error code is returned unchanged. For the empty Reader1 the
			// result is SCARD_W_REMOVED_CARD, and the thrown exception does not escape the call.
			Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNEXPECTED, WinSCard.InitWinSCardConnectionAndRunRequestProcessor(Reader0,
				(ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => SCardFunctionReturnCodes.SCARD_E_UNEXPECTED, null));
			Assert.Equal(SCardFunctionReturnCodes.SCARD_W_REMOVED_CARD, WinSCard.InitWinSCardConnectionAndRunRequestProcessor(Reader1,
				(ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => throw new InvalidOperationException(), null));
		}

		[Fact]
		public void UpdateDeviceInfo_AsksTheHostUnlessTheChecksAreDisabled()
		{
			IntPtr context = EstablishContext();
			SCardReaderAttribs attribs = new SCardReaderAttribs { CardReaderName = Reader0 };
			Assert.Equal(Success, attribs.UpdateDeviceInfo(context));
			// DevInstIDSz counts the instance string plus one.
			Assert.Equal((0x20u, Reader0Instance, (uint)Reader0Instance.Length + 1), (attribs.CrdRdrTypeID, attribs.StrDevInstID, attribs.DevInstIDSz));

			// With the checks disabled, the call asks the host nothing: it sets the type to 0 and
			// builds the instance string from a fixed prefix and the reader name.
			WinSCardConfig.DisableUpdateDeviceInfoChecks = true;
			attribs = new SCardReaderAttribs { CardReaderName = Reader0 };
			Assert.Equal(Success, attribs.UpdateDeviceInfo(context));
			Assert.Equal((0u, "JALRAVIK_RDU\\" + Reader0), (attribs.CrdRdrTypeID, attribs.StrDevInstID));
			WinSCard.SCardReleaseContext(context);
		}
	}
}
