/*
 * Waits for the smart card service, then registers one hand-built card description in the static
 * WinSCard.ATREntries so that a reader's card can be matched to it by ATR. It prints every reader
 * name with the status of the listing call. It then dumps each supported reader that holds a card
 * to the console and a log file, decoding the ATR and the registered card information. The exit
 * code is 1 when the service is not available and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using BravaRa;
using SCardInfo;
using SmartCardInfo;

namespace BravaRa.Example
{
	/// <summary>
	/// The library's example: waits for the smart card service, registers the information of one
	/// card, lists the readers, then dumps each supported reader that holds a card.
	/// </summary>
	public static class Program
	{
		public static int Main()
		{
			// Any result other than success ends the program with exit code 1 before any reader is
			// touched.
			SCardFunctionReturnCodes retCode = WinSCard.WaitForSmartCardService(5000);
			if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
			{
				Console.WriteLine("The smart card service is not running. " + WinSCard.WinScardErrorString(retCode));
				return 1;
			}

			// The card information that IdentifyCardType finds by the card's ATR.
			SCardInfoEntry card = new SCardInfoEntry
			{
				Category = "Identity card",
				UniqueId = "brava-id-1",
				Manufacturer = "Brava",
				CardSeriesString = "Brava ID 1",
				CardSeriesDescription = "Contact identity card, T=1",
				PreferredProviderType = "Key storage provider",
				Associations = new List<DllAssociation> { new DllAssociation { AssociationID = "bravaid.dll", ProviderType = "Key storage provider" } },
			};
			card.CardInterfaces.Interfaces.Add(new CardInterface
			{
				ATRArray = new byte[] { 0x3B, 0x97, 0x96, 0x91, 0x81, 0x31, 0xFE, 0x45, 0x80, 0x31, 0xF0, 0x73, 0xC0, 0x21, 0x40, 0x08 },
				InterfaceDetails = "Contact, T=1",
			});
			card.CardFeatures.ActiveAppletDefinition.Applets.Add(new SCardAppletInfo
			{
				ID = "A0 00 00 03 08",
				Name = "PIV",
				MaxKeyContainers = 24,
				SupportedKeySizes = KeySizes.RSA2048 | KeySizes.ECC256,
			});
			// ATREntries is static, so this list stays in force for every later call, including
			// the reader dumps below.
			WinSCard.ATREntries = new List<ISCardInfo> { card };

			List<string> readers = null;
			retCode = WinSCard.GetListOfSmartCardReaders(ref readers);
			Console.WriteLine("Smart card readers ({0}):", WinSCard.WinScardErrorString(retCode));
			// The list can still be null after a failed call, so the loop runs over an empty list
			// and prints nothing.
			foreach (string reader in readers ?? new List<string>())
				Console.WriteLine("    " + reader);

			Dictionary<string, SCardReaderAttribs> supported = null;
			retCode = WinSCard.GetListOfSupportedSmartCardReaders(ref supported, true);
			Console.WriteLine("\nSupported smart card readers with a card present ({0}):", WinSCard.WinScardErrorString(retCode));
			foreach (KeyValuePair<string, SCardReaderAttribs> reader in supported ?? new Dictionary<string, SCardReaderAttribs>())
			{
				// Only a STRING dump writes into the container, and these options don't ask for
				// one.
				DumpWinSCardDetailsContainer container = null;

				Console.WriteLine("\n[{0}]", reader.Key);
				DumpInfo.DumpSCardReaderAttribs(reader.Value, DumpWinSCardDetailsOptions.CONSOLE | DumpWinSCardDetailsOptions.LOGFILE |
					DumpWinSCardDetailsOptions.DECODEATR | DumpWinSCardDetailsOptions.SCARDINFO, ref container);
			}

			// Flushes and closes NLog's targets before the process exits.
			NLog.LogManager.Shutdown();
			return 0;
		}
	}
}
