using HSUtils;
using NLog;
using SmartCardInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BravaRa
{
    public class WinSCard
    {
        #region Constants

        //Used to Allocated memory dynamically in API
        public static readonly UInt32 SCARD_AUTOALLOCATE = 0xffffffff;

        /// <summary>
        /// Win32 wait results from WaitForSingleObject; WaitForSmartCardService maps each to a
        /// smart card return code.
        /// </summary>
        private enum WAITSTATE : uint
        {
            WAIT_ABANDONED = 0x00000080,
            WAIT_OBJECT_0 = 0x00000000,
            WAIT_TIMEOUT = 0x00000102,
            WAIT_FAILED = 0xFFFFFFFF
        }
        #endregion

        #region Structs

        public static SCARD_IO_REQUEST g_rgSCardT0Pci = new SCARD_IO_REQUEST { dwProtocol = (uint)SCardPreferredProtocols.SCARD_PROTOCOL_T0, cbPciLength = 8 };    // this goes wit winscard.dll 
        public static SCARD_IO_REQUEST g_rgSCardT1Pci = new SCARD_IO_REQUEST { dwProtocol = (uint)SCardPreferredProtocols.SCARD_PROTOCOL_T1, cbPciLength = 8 };    // this goes wit winscard.dll 
        public static SCARD_IO_REQUEST g_rgSCardRawPci = new SCARD_IO_REQUEST { dwProtocol = (uint)SCardPreferredProtocols.SCARD_PROTOCOL_RAW, cbPciLength = 8 };

        public static SCARD_IO_REQUEST SCARD_PCI_T0 = g_rgSCardT0Pci;
        public static SCARD_IO_REQUEST SCARD_PCI_T1 = g_rgSCardT1Pci;
        public static SCARD_IO_REQUEST SCARD_PCI_RAW = g_rgSCardRawPci;

        //Used as an infinite timeout value
        public static readonly UInt32 INFINITE = 0xffffffff;
        #endregion

        /// <summary>
        /// Shared by every caller of IdentifyCardType and set only through ATREntries. Until it is
        /// set, every lookup fails with SCARD_W_NO_CARD_INFO_ENTRIES.
        /// </summary>
        protected static List<ISCardInfo> m_ATREntries;

        #region Dll Imports
        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardBeginTransaction(
            IntPtr hCard);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardCancel(
            IntPtr hContext);

        [DllImport(@"WINSCARD.DLL", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardConnect(
            IntPtr hContext,
            string szReader,
            SCardShareMode dwShareMode,
            SCardPreferredProtocols dwPreferredProtocols,
            out IntPtr phCard,
            out SCardPreferredProtocols pdwActiveProtocol);

        /// <summary>
        /// This sends an IOCTL (Input Output Control) command to a Smart Card.
        /// </summary>
        /// <param name="hCard">A reference value returned from SCardConnect.</param>
        /// <param name="dwControlCode">The specific IOControl Code to be sent to the Smart Card.</param>
        /// <param name="lpInBuffer">Data to be sent to the Smart Card with this IOControl Code. A null value indicates that no data is required for the command.</param>
        /// <param name="nInBufferSize">Size of lpInBuffer (number of bytes in buffer). Zero if no data.</param>
        /// <param name="lpOutBuffer">Buffer to receive data from the Smart Card.</param>
        /// <param name="nOutBufferSize">Size of lpOutBuffer (in number of bytes).</param>
        /// <param name="lpBytesReturned">The number of bytes of data received from the Smart Card.</param>
        /// <returns>SCARD_S_SUCCESS, or an error code.</returns>
        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardControl(
            IntPtr hCard,
            uint dwControlCode,
            [In] Byte[] lpInBuffer,
            uint nInBufferSize,
            [In, Out] Byte[] lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardDisconnect(
            IntPtr hCard,
            SCardDisposition dwDisposition);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardEndTransaction(
            IntPtr hCard,
            SCardDisposition dwDisposition);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardEstablishContext(
            SCardScope dwScope,
            IntPtr pvReserved1,
            IntPtr pvReserved2,
            out IntPtr phContext);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardFreeMemory(
            IntPtr hContext,
            IntPtr pvMem);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardGetAttrib(
            IntPtr hCard,
            uint dwAttrId,
            ref IntPtr pbAttr,
            ref uint pcbAttrLen);

        [DllImport(@"WINSCARD.DLL", CharSet = CharSet.Ansi)]
        public static extern SCardFunctionReturnCodes SCardGetStatusChange(
           IntPtr hContext,
           uint dwTimeout,
           [In, Out] SCARD_READERSTATE[] rgReaderStates,
           uint cReaders);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardIsValidContext(
            IntPtr hContext);

        [DllImport(@"WINSCARD.DLL", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardListReaderGroups(
            IntPtr hContext,
            ref IntPtr pmszGroups,
            ref uint pcchGroups);

        [DllImport(@"WINSCARD.DLL", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardListReaders(
            IntPtr hContext,
            string mszGroups,
            ref IntPtr pmszReaders,
            ref uint pcchReaders);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardReconnect(
            IntPtr hCard,
            SCardShareMode dwShareMode,
            uint dwPreferredProtocols,
            uint dwInitialization,
            out IntPtr pdwActiveProtocol);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardReleaseContext(
            IntPtr hContext);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardSetAttrib(
            IntPtr hCard,
            uint dwAttrId,
            [In] Byte[] pbAttr,
            uint cbAttrLen);

        [DllImport(@"WINSCARD.DLL", CharSet = CharSet.Ansi)]
        public static extern SCardFunctionReturnCodes SCardStatus(
            IntPtr hCard,
            IntPtr szReaderName,
            ref uint pcchReaderLen,
            out SCardReaderState pdwState,
            out uint pdwProtocol,
            IntPtr pbAtr,
            ref uint pcbAtrLen);

        [DllImport(@"WINSCARD.DLL")]
        public static extern SCardFunctionReturnCodes SCardTransmit(
            IntPtr hCard,
            SCARD_IO_REQUEST pioSendPci,
            [In] Byte[] pbSendBuffer,
            uint cbSendLength,
            SCARD_IO_REQUEST pioRecvPci,
            [In, Out] Byte[] pbRecvBuffer,
            ref uint pcbRecvLength);

        //Identify the smart card module connected to the card reader.  
        //This is achieved by computing a unique identifier from the vendor ID and the device ID.
        [DllImport("WINSCARD.DLL", EntryPoint = "SCardGetDeviceTypeId")]
        public static extern SCardFunctionReturnCodes SCardGetDeviceTypeId(IntPtr hContext,
            string szReader,
            out UInt32 deviceIDType);

        /// <summary>
        /// No CharSet is given, so the default Ansi binds the A entry point, and response receives
        /// single-byte characters. IsSupportedSmartCardReader decodes them as ASCII. On systems
        /// without this export the call throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("WINSCARD.DLL", EntryPoint = "SCardGetReaderDeviceInstanceId")]
        public static extern SCardFunctionReturnCodes SCardGetReaderDeviceInstanceId(
            IntPtr hContext,
            string szReader,
            byte[] response,
            ref UInt32 respSz);

        /// <summary>
        /// This function allows an application to turn away IOCTL requests during a Smart Card reader reset or power down, or a BeginTransaction waiting for a reset to occur.
        /// This prevents its waiting for a reset while the Smart Card reader is actually in use by another process, causing a deadlock.
        /// </summary>
        /// <returns>Returns a docking reference (IntPtr)</returns>
        [DllImport(@"WINSCARD.DLL")]
        public static extern IntPtr SCardAccessStartedEvent();

        /// <summary>
        /// Called to close a reference returned from a previous SCardAccessStartedEvent.
        /// </summary>
        [DllImport(@"WINSCARD.DLL")]
        public static extern void SCardReleaseStartedEvent();

        /// <summary>
        /// Waits until the specified object is signaled or the timeout elapses.
        /// </summary>
        /// <param name="hHandle">Handle to the event we want to wait for</param>
        /// <param name="dwMilliseconds">Timeout value in milliseconds</param>
        /// <returns>WAITSTATE value that indicates the outcome of the wait.</returns>

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern WAITSTATE WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        #endregion

        #region Properties

        /// <summary>
        /// Write-only. The list is stored by reference, so later changes the caller makes to it are
        /// seen by IdentifyCardType.
        /// </summary>
        public static List<ISCardInfo> ATREntries { set => m_ATREntries = value; }
        #endregion

        #region WinSCard Utility Functions
        public static string SCardReadTypeToString(SCardReaderType type)
        {
            switch (type)
            {
                case SCardReaderType.SCARD_READER_TYPE_IDE:
                    return "IDE";
                case SCardReaderType.SCARD_READER_TYPE_KEYBOARD:
                    return "Keyboard";
                case SCardReaderType.SCARD_READER_TYPE_NFC:
                    return "Near Field Contact (NFC)";
                case SCardReaderType.SCARD_READER_TYPE_PARALELL:
                    return "Paralell";
                case SCardReaderType.SCARD_READER_TYPE_PCMCIA:
                    return "PCICMA";
                case SCardReaderType.SCARD_READER_TYPE_SCSI:
                    return "SCSI";
                case SCardReaderType.SCARD_READER_TYPE_SERIAL:
                    return "Serial";
                case SCardReaderType.SCARD_READER_TYPE_TPM:
                    return "TPM";
                case SCardReaderType.SCARD_READER_TYPE_UICC:
                    return "UICC";
                case SCardReaderType.SCARD_READER_TYPE_UNKNOWN:
                    return "Unknown";
                case SCardReaderType.SCARD_READER_TYPE_USB:
                    return "USB";
                case SCardReaderType.SCARD_READER_TYPE_VENDOR:
                    return "Vendor";
                default:
                    return "Unknown";
            }

        }

        /// <summary>
        /// This method formats an WinSCard API error message from an error code returned by GetLastError.
        /// </summary>
        /// <param name="retVal">A return value from GetLastError.</param>
        /// <returns>Returns a string containing the Win32 error message.</returns>
        public static string WinScardErrorString(int retVal)
        {
            string retStr = Utilities.GetLastErrorMessage(retVal);

            retStr = string.Format("WinSCard: {0}", retStr);

            return retStr;
        }

        public static string WinScardErrorString(SCardFunctionReturnCodes retVal)
        {
            string errMsg = string.Empty;
            string retStr = string.Empty;

            // These two codes are produced inside this class (IdentifyCardType,
            // IsSupportedSmartCardReader), so they get fixed text instead of a system message
            // lookup.
            if(retVal == SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES)
            {
                errMsg = "No Smart Card Info Entries available";
            }
            else if(retVal == SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED)
            {
                errMsg = "Potential hardware redirection detected. Certain Smart Card API options will not be available.";
            }
            else
            {
                errMsg = Utilities.GetLastErrorMessage((int)retVal);
            }

            retStr = string.Format("WinSCard Error Code: {0}", errMsg);

            return retStr;
        }

        /// <summary>
        /// This method creates a string containing the set of state flags that apply to a SCardState type parameter.
        /// </summary>
        /// <param name="state">SCardState type parameter.</param>
        /// <param name="seperator">(optional) string to use to seperate individual flags in the string.</param>
        /// <returns>A string containing the state flags.</returns>
        public static string SCardStateToString(SCardState state, string seperator = ", ")
        {
            // Returns null rather than an empty string when no flag is set. Example: PRESENT |
            // INUSE gives "Present, In Use".
            string retStr = null;
            List<string> strList = null;

            strList = SCardStateToStringList(state);

            if (strList != null)
            {
                foreach (string tmpStr in strList)
                {
                    if (retStr != null)
                        retStr += seperator;

                    retStr += tmpStr;
                }
            }

            return retStr;
        }

        /// <summary>
        /// This method creates a list of the state flags in a SCardState type parameter.
        /// </summary>
        /// <param name="state">SCardState type parameter.</param>
        /// <returns>Returns a string list containing the state flags.</returns>
        public static List<string> SCardStateToStringList(SCardState state)
        {
            List<string> retVec = new List<string>();

            if ((state & SCardState.IGNORE) == SCardState.IGNORE)
                retVec.Add("Ignore");

            if ((state & SCardState.CHANGED) == SCardState.CHANGED)
                retVec.Add("Changed");

            if ((state & SCardState.UNKNOWN) == SCardState.UNKNOWN)
                retVec.Add("Unknown");

            if ((state & SCardState.UNAVAILABLE) == SCardState.UNAVAILABLE)
                retVec.Add("Unavailable");

            if ((state & SCardState.EMPTY) == SCardState.EMPTY)
                retVec.Add("Empty");

            if ((state & SCardState.PRESENT) == SCardState.PRESENT)
                retVec.Add("Present");

            if ((state & SCardState.ATRMATCH) == SCardState.ATRMATCH)
                retVec.Add("ATR Match");

            if ((state & SCardState.EXCLUSIVE) == SCardState.EXCLUSIVE)
                retVec.Add("Exclusive");

            if ((state & SCardState.INUSE) == SCardState.INUSE)
                retVec.Add("In Use");

            if ((state & SCardState.MUTE) == SCardState.MUTE)
                retVec.Add("Mute");

            if ((state & SCardState.UNPOWERED) == SCardState.UNPOWERED)
                retVec.Add("Unpowered");

            return retVec;
        }

        /// <summary>
        /// Public method that takes a Smart Card's ATR as argument and enumerates (iterates) over a colleciton
        /// of known smart card entries to identify the type of smart card the ATR identifies and returns
        /// the smart card information for that type as an ISCardInfo interface.
        /// </summary>
        /// <param name="ATR">This is a byte array containing the reported Smart Card ATR.</param>
        /// <param name="ATRsz">Size of the ATR byte array (number of bytes); 0 if no ATR provided.</param>
        /// <param name="scInfo">Returns smart card information as an interface.</param>
        /// <returns>Returns SCardFunctionReturnCodes (SCARD_S_SUCCESS = success, else an error code)</returns>
        /// 
        public static SCardFunctionReturnCodes IdentifyCardType(byte[] ATR, uint ATRsz, out ISCardInfo scInfo)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            ISCardInfo cardInfo = null;

            scInfo = null;

            try
            {
                // Only zero is rejected here. ATRsz does not limit the match below, which compares
                // the whole ATR array.
                if (ATR == null || ATRsz == 0)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // are the entries initialized.
                if (m_ATREntries == null)
                    throw new SCardException(WinSCardAPIResources.ATRLISTNOTINITIALIZED, SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES);

                // Lookup the ATR identified card information.
                cardInfo = m_ATREntries.Find((s) =>
                {
                    // Exact byte-for-byte match against every interface of every entry. The first
                    // matching entry in list order wins, and null interfaces are skipped.
                    if (s.CardInterfaces.Interfaces.Find((i) =>
                    {
                        if (i != null && i.ATRArray?.SequenceEqual(ATR) == true)
                            return true;

                        return false;
                    }) != null)
                        return true;

                    return false;
                });

                if (cardInfo == null)
                    throw new SCardException(String.Format(WinSCardAPIResources.FAILEDTOFINDCARDINFOBYATR,
                        HSUtils.ConversionUtilities.ByteArrayToHexString(ATR, " ")), SCardFunctionReturnCodes.SCARD_E_UNKNOWN_CARD);

            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;
                cardInfo = null;

                // Exact type test: an exception derived from SCardException takes the generic
                // branch and loses its return code. The same pattern is used by every catch in
                // this class.
                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }
                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(errMsg);
            }
            finally
            {
                // Runs on every path, so scInfo is null whenever retCode is not success.
                scInfo = cardInfo;
            }

            return retCode;
        }

        public static SCardFunctionReturnCodes IsSmartCardPresent(string readerName, ref bool present)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCard = IntPtr.Zero;

            present = false;

            try
            {
                if (String.IsNullOrWhiteSpace(readerName))
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                retCode = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("SCardEstablishContext failed", retCode);

                retCode = IsSmartCardPresent(hContext, readerName, ref present);
            }
            catch (Exception exc)
            {
                string errMsg = null;

                present = false;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "SCard Exception Occurred - " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;

                    errMsg = "Exception Occurred - " + exc.Message + ".";
                }
                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(errMsg);
            }
            finally
            {
                // Close Context
                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                    hContext = IntPtr.Zero;
                }
            }

            return retCode;
        }

        /// <summary>
        /// This function takes a reader name and determins if there is a valid smart card present in the reader. 
        /// The outcome of the operation is provided through the present output parameter.
        /// </summary>
        /// <param name="hContext">A valid smart card API context obtained from the call to SCardEstablishContext.</param>
        /// <param name="readerName">Name of the reader to check for smart card presence.</param>
        /// <param name="present">Returns a value that indicates if a card existed in the reader.</param>
        /// 
        /// <returns>SCARD_S_SUCCESS, or an error code.</returns>
        /// 
        public static SCardFunctionReturnCodes IsSmartCardPresent(IntPtr hContext, string readerName, ref bool present)
        {
            var logger = NLog.LogManager.GetCurrentClassLogger();
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hCard = IntPtr.Zero;
            IntPtr pbAtr = IntPtr.Zero;
            IntPtr pcbAtr = IntPtr.Zero;

            present = false;

            try
            {
                if (hContext == IntPtr.Zero)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                if (String.IsNullOrWhiteSpace(readerName))
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // dwCurrentState 0 makes SCardGetStatusChange report the current state at once
                // instead of waiting for a change, so the 250 ms timeout only bounds a slow
                // answer.
                SCARD_READERSTATE[] rdrStates = new SCARD_READERSTATE[1];

                rdrStates[0].szReader = readerName;
                rdrStates[0].dwCurrentState = (uint)SCardState.UNAWARE;
                rdrStates[0].pvUserData = IntPtr.Zero;
                rdrStates[0].dwEventState = 0;
                rdrStates[0].cbAtr = 0;


                retCode = SCardGetStatusChange(hContext, 250, rdrStates, 1);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS && retCode != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                    throw new SCardException("SCardConnect failed", retCode);

                // On a timeout the method returns SCARD_E_TIMEOUT with present false. List
                // building treats that as no card.
                if (retCode == SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                {
                    logger?.Warn(String.Format("{0}. Failed to obtain status for presence check.",
                        WinSCardAPIResources.SCARDGETSTATUSCHANGETIMEOUT,
                        WinScardErrorString(retCode)));
                }
                else if ((rdrStates[0].dwEventState & (uint)SCardState.EMPTY) == (uint)SCardState.EMPTY)
                {
                    // EMPTY is tested first. PRESENT counts only without MUTE, so a card that does
                    // not respond is reported as absent. Any other state, for example UNAVAILABLE,
                    // returns success with present false.
                    logger?.Debug(String.Format("IsSmartCardPresent. {0} is empty", readerName));
                    present = false;
                }
                else if ((rdrStates[0].dwEventState & (uint)SCardState.PRESENT) == (uint)SCardState.PRESENT &&
                                (rdrStates[0].dwEventState & (uint)SCardState.MUTE) != (uint)SCardState.MUTE)
                {
                    logger?.Debug(String.Format("IsSmartCardPresent. {0} has a smart card present ({1})", readerName, rdrStates[0].dwEventState));
                    present = true;
                }
                else if ((rdrStates[0].dwEventState & (uint)SCardState.MUTE) == (uint)SCardState.MUTE)
                {
                    logger?.Debug(String.Format("IsSmartCardPresent. {0} has an unresponsive card present.", readerName));
                    present = false;
                }
            }
            catch (Exception exc)
            {
                string errMsg = null;

                present = false;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "SCard Exception Occurred - " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;

                    errMsg = "Exception Occurred - " + exc.Message + ".";
                }

                logger?.Error(errMsg);
            }
            finally
            {
                // free memory pointers we allocated
                if (pbAtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pbAtr);

                if (pcbAtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pcbAtr);

                // Close operational connection
                if (hCard != IntPtr.Zero)
                {
                    SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                    hCard = IntPtr.Zero;
                }
            }

            return retCode;
        }

        /// <summary>
        /// Method retrives the list of Smart Card Readers currently connected to the system. This method will return all smart card readers regardless of state or 
        /// if a Smart Card is present.
        /// Each string in the output is the name of a Reader.
        /// </summary>
        /// <param name="readerNames">Reference to a List of String references for Reader names.</param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetListOfSmartCardReaders(ref List<string> readerNames)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            Dictionary<string, SCardReaderAttribs> readerDetails = null;

            if (readerNames != null)
                readerNames.Clear();

            // NONE skips the support and presence checks, so every reader the service lists is
            // returned.
            retCode = GetListOfSmartCardReaders(ref readerDetails, SCardListReadersOptions.NONE);

            if(retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                foreach(string key in readerDetails.Keys)
                {
                    // The list is created only when a reader is found. A caller passing null gets
                    // null back when there are no readers.
                    if(readerNames == null)
                        readerNames = new List<string>();

                    readerNames.Add(key);
                }
            }

            return retCode;
        }
        
        // Method to Get a list of known readers.
        public static SCardFunctionReturnCodes GetListOfSmartCardReaders(ref List<string> readerNames, bool withCardsPresent)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            Dictionary<string, SCardReaderAttribs> readerDetails = null;

            if (readerNames != null)
                readerNames.Clear();

            retCode = GetListOfSmartCardReaders(ref readerDetails, withCardsPresent? SCardListReadersOptions.IS_CARD_PRESENT : SCardListReadersOptions.NONE);

            if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                foreach (string key in readerDetails.Keys)
                {
                    if (readerNames == null)
                        readerNames = new List<string>();

                    readerNames.Add(key);
                }
            }

            return retCode;
        }

        public static SCardFunctionReturnCodes GetListOfSupportedSmartCardReadersWithSpecificCardPresent(
            ref List<string> readerNames, List<string> ATRs)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            Dictionary<string, SCardReaderAttribs> readerDetails = null;

            // A caller's list is emptied even when the call fails.
            if (readerNames != null)
                readerNames.Clear();

            // get reader names and cards present.
            retCode = GetListOfSupportedSmartCardReaders(ref readerDetails, true);

            if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                foreach (KeyValuePair<string, SCardReaderAttribs> entry in readerDetails)
                {
                    foreach(string atr in ATRs)
                    {
                        // Only the caller's ATR string is upper-cased. ATRString is compared as
                        // stored, so separators and spacing must match exactly. The break keeps
                        // one entry per reader.
                        if(entry.Value.ATRString == atr.ToUpper())
                        {
                            if (readerNames == null)
                                readerNames = new List<string>();

                            readerNames.Add(entry.Key);
                            break;
                        }                        
                    }               
                }
            }

            // Any empty result, including one caused by an earlier failure, is reported as
            // SCARD_E_NO_READERS_AVAILABLE, and that replaces the earlier code.
            if (readerNames == null || readerNames?.Count == 0)
            {
                retCode = SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE;
            }

            return retCode;
        }

        public static SCardFunctionReturnCodes GetListOfSupportedSmartCardReadersWithSpecificCardPresent(
            ref Dictionary<string, byte[]> readerEntries, List<byte[]> ATRs)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            Dictionary<string, SCardReaderAttribs> readerDetails = null;

            if (readerEntries != null)
                readerEntries.Clear();

            // get reader names and cards present.
            retCode = GetListOfSupportedSmartCardReaders(ref readerDetails, true);

            if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                foreach (KeyValuePair<string, SCardReaderAttribs> entry in readerDetails)
                {
                    foreach (byte[] atr in ATRs)
                    {
                        // Each reader maps to the first caller ATR that matches its raw ATR
                        // exactly, in the order of ATRs.
                        if (entry.Value.RawCardATR.SequenceEqual(atr))
                        {
                            if (readerEntries == null)
                                readerEntries = new Dictionary<string, byte[]>();

                            readerEntries.Add(entry.Key, atr);
                            break;
                        }
                    }
                }
            }

            if (readerEntries == null || readerEntries?.Count == 0)
            {
                retCode = SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE;
            }

            return retCode;
        }

        /// <summary>
        /// Method to Get a list of supported smart card readers and determines if there is a smart card present.
        /// </summary>
        /// <param name="readerNames"></param>
        /// <param name="withCardsPresent"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetListOfSupportedSmartCardReaders(ref List<string> readerNames, bool withCardsPresent)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SCardListReadersOptions options = SCardListReadersOptions.IS_SUPPORTED_CARDREADER;
            Dictionary<string, SCardReaderAttribs> readerDetails = null;

            if (readerNames != null)
                readerNames.Clear();

            // IS_SUPPORTED_CARDREADER is always applied here; IS_CARD_PRESENT is added only on
            // request.
            retCode = GetListOfSmartCardReaders(ref readerDetails, withCardsPresent? options | SCardListReadersOptions.IS_CARD_PRESENT: options);

            if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                foreach (string key in readerDetails.Keys)
                {
                    if (readerNames == null)
                        readerNames = new List<string>();

                    readerNames.Add(key);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Method to Get a list of supported smart card readers and determines if there is a smart card present.
        /// </summary>
        /// <param name="readerDetails"></param>
        /// <param name="withCardsPresent"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetListOfSupportedSmartCardReaders(
            ref Dictionary<string, SCardReaderAttribs> readerDetails, bool withCardsPresent)
        {
            SCardListReadersOptions options = SCardListReadersOptions.IS_SUPPORTED_CARDREADER | 
                SCardListReadersOptions.BUILD_SCARDATTRIBS;  
            
            // Clearing only affects the caller's old instance. The private overload replaces
            // readerDetails with a new dictionary, or with null.
            if (readerDetails != null)
                readerDetails.Clear();

            return GetListOfSmartCardReaders(ref readerDetails, withCardsPresent? options | SCardListReadersOptions.IS_CARD_PRESENT: options);
        }

        /// <summary>
        /// Method retrives the list of requested Smart Card readers.  This method allows the caller to determin the amount of processing to do on each entry.
        /// </summary>
        /// <param name="readerDetails">Refernce to the colleciton that contains the list of reader names.</param>
        /// <param name="options">The options determine what processing to perform against readers in the list or to be added.</param>
        /// <returns></returns>
        private static SCardFunctionReturnCodes GetListOfSmartCardReaders(ref Dictionary<string, SCardReaderAttribs> readerDetails,
            SCardListReadersOptions options)
        {
            uint attrBufSz;
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS; ;
            IntPtr hContext = IntPtr.Zero;
            IntPtr pmszReaders = IntPtr.Zero;
            string currentReader = null;
            Dictionary<string, SCardReaderAttribs> scCardReaderAttribList = null;
            bool waitForServiceUp = false;
            bool supportedReader;

            char nullChar = '\0';

            bool cardPresent = false;
            int charsLeft = -1;

            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> props = null;

            var logger = NLog.LogManager.GetCurrentClassLogger();

            try
            {
                // An incoming zero handle never passes the validity check, so this call
                // establishes a fresh context into hContext. It waits up to 3 times for the
                // service, 10000 ms each, before giving up.
                retCode = SCardManageContextValidityAndEstablishment(ref hContext, ref waitForServiceUp, 3, 10000);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDESTABLISHCTXFAIL, retCode);

                attrBufSz = SCARD_AUTOALLOCATE;

                retCode = SCardListReaders(hContext, null, ref pmszReaders, ref attrBufSz);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
                    {
                        scCardReaderAttribList = null;
                        logger?.Info(WinSCardAPIResources.NOREADERSPRESENT);
                    }
                    else
                        throw new SCardException(WinSCardAPIResources.SCARDLISTREADERSFAIL, retCode);
                }
                else
                {
                    bool supportedReaderWithCardPresent;
                    bool readerSupported = false;

                    // CharSet.Auto on SCardListReaders binds the wide entry point, so
                    // PtrToStringAuto reads the same character width. attrBufSz counts characters,
                    // including every separator null and the final extra null.
                    string readerList = Marshal.PtrToStringAuto(pmszReaders, (int)attrBufSz);

                    // charsLeft holds the number of characters still unread in readerList, so each
                    // Substring below stays inside the string.
                    charsLeft = (int)attrBufSz;

                    if (scCardReaderAttribList == null)
                        scCardReaderAttribList = new Dictionary<string, SCardReaderAttribs>();

                    currentReader = null;

                    // The multi-string ends with an empty entry, so a leading null means no
                    // readers are left.
                    while (readerList[0] != nullChar)
                    {
                        supportedReaderWithCardPresent = false;
                        supportedReader = true;

                        int i = readerList.IndexOf(nullChar);
                        currentReader = readerList.Substring(0, i);
                        // Example: "A\0BC\0\0" with attrBufSz 6. "A" leaves charsLeft 4 and
                        // readerList "BC\0\0". "BC" leaves charsLeft 1 and readerList "\0", which
                        // ends the loop.
                        charsLeft -= currentReader.Length + 1;

                        // Check to see if the reader is a supported reader.
                        if (options.HasFlag(SCardListReadersOptions.IS_SUPPORTED_CARDREADER))
                        {
                            // check to see if reader is supported.
                            SCardFunctionReturnCodes retCode1 = IsSupportedSmartCardReader(hContext, currentReader, ref readerSupported,
                                out props);

                            // A reader also counts as supported when the hardware check could not
                            // run (unsupported feature, reader unavailable, possible redirection),
                            // as long as readerSupported came back true.
                            if (((retCode1 == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ||
                                (retCode1 == SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE) ||
                                (retCode1 == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE) || 
                                retCode1 == SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED)
                                && readerSupported)
                            {   // succes we have read the key attribs.
                                supportedReaderWithCardPresent = true;
                            }
                            else
                            {
                                if (retCode1 == SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED ||
                                    retCode1 == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                                    NLog.LogManager.GetCurrentClassLogger()?.Warn(String.Format(WinSCardAPIResources.UNSUPPORTED_READER, currentReader));
                                else
                                    NLog.LogManager.GetCurrentClassLogger()?.Warn(String.Format(WinSCardAPIResources.FAILEDTODETERMINEREADERSUPPORT, currentReader));

                                supportedReader = false;
                            }
                        }

                        if (supportedReader)
                        {
                            // The presence check runs only for names not yet listed. It overwrites
                            // the flag set by the support check, so with IS_CARD_PRESENT a
                            // supported reader is kept only if a usable card is in it.
                            if (!scCardReaderAttribList.ContainsKey(currentReader))
                            {// If either of the presence checks fail, then continue to next reader
                                if (options.HasFlag(SCardListReadersOptions.IS_CARD_PRESENT))
                                {
                                    // cardPresent changes only here. Without IS_CARD_PRESENT it
                                    // stays false, and GetSmartCardReaderAttributes then skips
                                    // card details. A timeout from IsSmartCardPresent counts as no
                                    // card.
                                    if ((IsSmartCardPresent(hContext, currentReader, ref cardPresent) == SCardFunctionReturnCodes.SCARD_S_SUCCESS) && cardPresent != false)
                                    {
                                        supportedReaderWithCardPresent = true;
                                    }
                                    else
                                    {
                                        supportedReaderWithCardPresent = false;
                                    }
                                }
                                else
                                {
                                    supportedReaderWithCardPresent = true;
                                }
                            }

                            if (supportedReaderWithCardPresent)
                            {
                                // if we want the information add it to the list.
                                if (options.HasFlag(SCardListReadersOptions.BUILD_SCARDATTRIBS))
                                {
                                    SCardReaderAttribs attribs = null;

                                    // GetSmartCardReaderAttributes may replace hContext with a
                                    // newly established context; the handle it leaves is the one
                                    // released below. A reader whose attributes fail is left out
                                    // of the list, not reported as an error.
                                    if (GetSmartCardReaderAttributes(ref hContext, currentReader, cardPresent, props, out attribs) == SCardFunctionReturnCodes.SCARD_S_SUCCESS
                                        && attribs != null)
                                        scCardReaderAttribList.Add(currentReader, attribs);
                                }
                                else
                                {   // otherwise saves space and just add the reader name to the list.
                                    // Without BUILD_SCARDATTRIBS, entries hold null values, and
                                    // only the keys are meant to be used.
                                    scCardReaderAttribList.Add(currentReader, null);
                                }
                            }
                        }

                        // move to next reader.
                        readerList = readerList.Substring(i + 1, charsLeft);
                    }

                    // free memory
                    retCode = SCardFreeMemory(hContext, pmszReaders);

                    // If the free fails, the throw leaves pmszReaders set, so finally attempts the
                    // free once more.
                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        throw new SCardException(WinSCardAPIResources.SCARDFREEMEMFAIL, retCode);

                    // Zeroing after the free keeps finally from freeing the same buffer twice.
                    pmszReaders = IntPtr.Zero;
                }

                if (hContext != IntPtr.Zero)
                {
                    // Released and zeroed here on success, so finally skips the release; on a
                    // throw, finally does it instead.
                    SCardReleaseContext(hContext);
                    hContext = IntPtr.Zero;
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (scCardReaderAttribList != null)
                    scCardReaderAttribList.Clear();

                scCardReaderAttribList = null;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                logger?.Error(errMsg);
            }
            finally
            {
                // The caller's ref is always replaced: by the built dictionary, or by null after
                // any exception. A dictionary the caller passed in is never filled.
                readerDetails = scCardReaderAttribList;

                // The reader buffer must be freed before the context is released, because
                // SCardFreeMemory takes that context.
                if (hContext != IntPtr.Zero && pmszReaders != IntPtr.Zero)
                {
                    SCardFunctionReturnCodes tmpRetCode = SCardFreeMemory(hContext, pmszReaders);

                    if (tmpRetCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        logger?.Error(String.Format(WinSCardAPIResources.SCARDFREEMEMFAIL2, WinScardErrorString(tmpRetCode)));
                }

                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                    hContext = IntPtr.Zero;
                }

                // An empty result is never reported as success. Callers see
                // SCARD_E_NO_READERS_AVAILABLE whether no reader exists or every reader was
                // filtered out.
                if (readerDetails == null || readerDetails.Count == 0)
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE;
                    }                   
                }
            }

            return retCode;
        }

        /// <summary>
        /// This method allows the caller to wait a specified duration of time for a change in the state of their card reader.
        /// </summary>
        /// <param name="readerName">The name of the reader to wait for status change events.</param>
        /// <param name="cardState">The expected state to wait for.</param>
        /// <param name="timeout">Duration in miliseconds to wait, default infinite</param>
        /// <returns>SCARD_S_SUCCESS, or an error code.</returns>
        public static SCardFunctionReturnCodes WaitForCardReaderStateChange(string readerName,
            SCardState cardState, UInt32 timeout = 0xFFFFFFFF)
        {
            bool waitForNextStateChange = true;     // Wait for state changes.


            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCard = IntPtr.Zero;

            try
            {
                // Verify  function arguments.
                if (String.IsNullOrEmpty(readerName))
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Debug(String.Format(WinSCardAPIResources.STARTCHANGESTAGEWAIT,readerName));

                retCode = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDESTABLISHCTXFAIL, retCode);

                // We will wait for only one state change, the one identified in the parameter.
                uint readerStateArraySz = 1;
                SCARD_READERSTATE[] rdrStates = new SCARD_READERSTATE[readerStateArraySz];

                rdrStates[0].szReader = readerName;
                rdrStates[0].dwCurrentState = (uint)SCardState.UNAWARE;
                rdrStates[0].pvUserData = IntPtr.Zero;
                rdrStates[0].dwEventState = 0;
                rdrStates[0].cbAtr = 0;

                // This should get redundant as we would typically expect the status to change
                while (waitForNextStateChange)
                {
                    retCode = SCardGetStatusChange(hContext, timeout, rdrStates, readerStateArraySz);
                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS &&
                            retCode != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                        throw new SCardException(WinSCardAPIResources.SCARDGETSTATUSCHANGEFAIL, retCode);

                    if (retCode == SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                    {
                        // timeout bounds each single wait. A timeout is only logged and the loop
                        // waits again, so the method returns only on the wanted state or on an
                        // error.
                        logger?.Warn(String.Format(WinSCardAPIResources.SCARDGETSTATUSCHANGETIMEOUT, timeout));
                    }
                    else
                    {
                        logger?.Debug(String.Format(WinSCardAPIResources.SCARDGETSTATUSCHANGED,
                                SCardStateToString((SCardState)rdrStates[0].dwEventState)));
                        // All bits of cardState must be set in the event state. A cardState of 0
                        // matches the first successful report. Otherwise the reported state
                        // becomes dwCurrentState, so the next call blocks until the state changes
                        // again.
                        if ((rdrStates[0].dwEventState & (uint)cardState) == (uint)cardState)
                        {
                            // we detected the state we wanted
                            waitForNextStateChange = false;
                            retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

                        }
                        else
                        {
                            // remember current state for detecting the next state.
                            rdrStates[0].dwCurrentState = rdrStates[0].dwEventState;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(errMsg);
            }

            // release context handle.
            if (hContext != IntPtr.Zero)
                SCardReleaseContext(hContext);

            hContext = IntPtr.Zero;

            return retCode;
        }

        /// <summary>
        /// Method to check if a named card reader is on the supported reader list.
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="readerName"></param>
        /// <param name="supportedReader"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes IsSupportedSmartCardReader(IntPtr hContext, string readerName, ref bool supportedReader, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties)
        {
            
            // Returns SCARD_E_READER_UNSUPPORTED with supportedReader false for a rejected reader.
            // When the hardware check cannot run, it returns a warning or feature code with
            // supportedReader true.
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            string hwProp = null;   // used to hold hardware id if it exists.
            List<string> hwList = null; // used to hold references to list of hardware id strings.
            byte[] devInstIdBytes = null;

            uint devInstIdStrLen = 0;
            string outStr = string.Empty;

            // start by assuming the reader will be supported
            UnsupportedReaderReason reasons = UnsupportedReaderReason.Supported;

            properties = null;

            try
            {
                // default is to be supported.
                supportedReader = true;

                // check for empty or invalid card hardware reader name
                if (String.IsNullOrWhiteSpace(readerName))
                    throw new SCardException(WinSCardAPIResources.SCARDRDRNAMEINVALID, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Check Denied list first.
                if (IsDeniedSmartCardReader(readerName))
                {
                    // A denied name short-circuits: the retCode test below skips every hardware
                    // check.
                    supportedReader = false;
                    retCode = SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED;
                    reasons |= UnsupportedReaderReason.ReaderName;
                    // readername check was problamatic... no reason to continue with checks... we know it is not supported
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Info(String.Format(WinSCardAPIResources.SCARDRDRINDENIEDLIST, readerName));
                }

                if (retCode != SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED)
                {
                    // fast track check to not perform advanced checks.
                    if (WinSCardConfig.SkipSupportedReaderHardwareChecks)
                    {
                        // With the skip flag set, properties stays null, so the reader's
                        // attributes get no PnP data.
                        retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                        supportedReader = true;
                    }
                    else
                    {
                        // must be a compatible os to support advanced processing.
                        if (HSOSVersionHelper.IsWindows8OrGreater() == false &&
                            HSOSVersionHelper.IsWindowsServer() == false)
                        {
                            // supportedReader is set before the throw, so the catch returns
                            // SCARD_E_UNSUPPORTED_FEATURE with the reader treated as supported.
                            supportedReader = true;
                            throw new SCardException(WinSCardAPIResources.WINVERDOESNOTSUPPORT, SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE);
                        }

                        // setup buffer to query for device instance id.
                        devInstIdBytes = Enumerable.Repeat((byte)0, 512).ToArray();
                        // devInstIdStrLen is in/out: the buffer capacity going in, the length
                        // written coming back.
                        devInstIdStrLen = 512;

                        retCode = SCardGetReaderDeviceInstanceId(hContext, readerName,
                            devInstIdBytes, ref devInstIdStrLen);
                        if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {   // The reader could not be found.
                            supportedReader = true;

                            string outErr = string.Empty;

                            // The caller's list building accepts both codes set here as
                            // "supported" because supportedReader is true.
                            if(retCode == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                            {
                                outErr = String.Format(WinSCardAPIResources.PRDRENVSCARDRDRSUPPORTED, readerName); 
                                retCode = SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED;
                            }
                            else
                            {
                                outErr = String.Format(WinSCardAPIResources.SCARDGETREADERDEVICEINSTIDFAILEDEX, WinScardErrorString(retCode), readerName);
                                retCode = SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE;
                            }
                                   
                            NLog.LogManager.GetCurrentClassLogger()?.Warn(outErr);
                        }
                        else
                        {   // we could find the reader device instance id... proceed with additional checks.
                            // The returned length counts the terminating null, which the -1 leaves
                            // out. For example, a length of 21 decodes 20 characters.
                            string devInstId = Encoding.ASCII.GetString(devInstIdBytes, 0, (int)(devInstIdStrLen-1));                  

                            // not allowed
                            if (readerName.ToUpper().Contains(WinSCardAPIResources.MSUICCISOREADER) ||
                                    readerName.ToUpper().Contains(WinSCardAPIResources.RDRWINHELLOFORBUSSINESS))
                            {
                                // Each side of these Contains tests is upper-cased first, and
                                // Contains is case-sensitive, so the resource constants must be
                                // upper case to ever match. reasons collects every hit; any bit
                                // set rejects the reader.
                                reasons |= UnsupportedReaderReason.ReaderName;
                            }

                            // Check the device instance string for root\SWD\UICC isoXXXX (search isoXXXX) 
                            // case conversion was giving problems so converting to upper case to compare lhs == lhs)
                            if (devInstId.ToUpper().Contains(WinSCardAPIResources.SWDUICCISO))
                            {
                                reasons |= UnsupportedReaderReason.DeviceInstanceID;
                            }

                            // collect the rest of the device information from device management
                            // have either a reader name conflict or instance id conflict...
                            if(HSUtils.HSSetupAPI.GetPnPDevicePropertiesByDeviceID(devInstId, out properties) == CommonReturnCode.RT_OK)
                            {
                                // check device description for uicciso device
                                if (properties.ContainsKey(HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC))
                                {
                                    // The casts assume DEVICEDESC is stored as a string and
                                    // HARDWAREID as a List<string>. Any other type throws
                                    // InvalidCastException, which is caught below as
                                    // SCARD_F_UNKNOWN_ERROR with properties reset to null.
                                    hwProp = ((string)properties[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC]);

                                    // read conversion failing if string is null so checking like this, but could us string.IsNullOrEmpty
                                    if ((!string.IsNullOrWhiteSpace(hwProp)) && (hwProp.ToUpper().Contains(WinSCardAPIResources.UICCISODEVICE)))
                                        reasons |= UnsupportedReaderReason.DeviceDescription;
                                }
                                
                                // Check hardware id string list.
                                if (properties.ContainsKey(HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID))
                                {
                                    hwList = ((List<string>)properties[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID]);
                                    if (hwList != null)
                                    { 
                                        foreach (string hwString in hwList)
                                        {
                                            if (hwString.ToUpper().Contains(WinSCardAPIResources.ROOTUICCISO))
                                                reasons |= UnsupportedReaderReason.HardwareID;
                                        }
                                    }
                                }
                            }

                            // When the PnP lookup fails, only the name and device-instance checks
                            // decide the outcome.
                            if (reasons == UnsupportedReaderReason.Supported)
                            {
                                supportedReader = true;
                            }
                            else
                            {
                                supportedReader = false;
                                retCode = SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                properties = null;

                // A missing SCardGetReaderDeviceInstanceId export is not a rejection: the reader
                // is reported as supported with SCARD_E_UNSUPPORTED_FEATURE.
                if (exc.GetType() == typeof(System.EntryPointNotFoundException))
                {      // if we fail to find the function entry point, then we skip suppport reader checks
                    retCode = SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE;
                    supportedReader = true;
                    errMsg = "Error occurred determining if Smart Card Reader is of supported type - " + exc.Message;
                }
                else if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return retCode;
        }

        /// <summary>
        /// Checks the denied reader list to disallow certain readers.
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        private static bool IsDeniedSmartCardReader(string readerName)
        {
            // A blank or missing denied list denies nothing.
            bool retVal = false;

            // check reader name against the configured list of denied reader names.
            if (WinSCardConfig.DeniedReaderList?.Count > 0)
            {
                foreach (string denReader in WinSCardConfig.DeniedReaderList)
                {
                    // Case-insensitive substring match, so a denied entry "virtual" also matches
                    // "My Virtual Reader 0". Blank entries are ignored.
                    if (!string.IsNullOrWhiteSpace(denReader) && 
                        readerName.ToUpper().Contains(denReader.ToUpper()))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// This method performs blocking wait call for a period of time for the Smart Card Service to startup.
        /// Note: Many functions will block indefinitly or return a "Service not available" error.  This method
        /// may be called with zero timout to detect if the service is already running without blocking.
        /// </summary>
        /// <param name="timeoutMs">Duration to wait for service to completely start up and available.</param>
        /// <returns>SCARD_F_INTERNAL_ERROR, SCARD_E_CANCELLED, SCARD_E_INVALID_HANDLE, SCARD_E_TIMEOUT, or SCARD_S_SUCCESS</returns>
        public static SCardFunctionReturnCodes WaitForSmartCardService(uint timeoutMs)
        {
            WAITSTATE status = WAITSTATE.WAIT_OBJECT_0;
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hEvent = IntPtr.Zero;

            // Get docking reference and see if the service is up yet.
            hEvent = SCardAccessStartedEvent();

            // Returns before the release call, because no event reference was obtained.
            if (hEvent == IntPtr.Zero)
                return SCardFunctionReturnCodes.SCARD_E_INVALID_HANDLE;

            // Wait for the state to signal or timeout
            status = WaitForSingleObject(hEvent, timeoutMs);

            // Set result based on status.
            if (status != WAITSTATE.WAIT_OBJECT_0)
            {
                // A timeoutMs of 0 polls the event: a stopped service gives SCARD_E_TIMEOUT at
                // once.
                if (status == WAITSTATE.WAIT_ABANDONED)
                    retCode = SCardFunctionReturnCodes.SCARD_E_CANCELLED;
                else if (status == WAITSTATE.WAIT_TIMEOUT)
                    retCode = SCardFunctionReturnCodes.SCARD_E_TIMEOUT;
                else if (status == WAITSTATE.WAIT_FAILED)
                    retCode = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }
            else
            {
                retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            }

            // Free docking reference otherwise another open/free is required to reset event and redock.
            SCardReleaseStartedEvent();

            return retCode;
        }

        /// <summary>
        /// The handles are passed by ref. Whatever values the delegate leaves in them are the ones
        /// closed after it returns.
        /// </summary>
        public delegate SCardFunctionReturnCodes SCardRequestProcessor(ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args);

        /// <summary>
        /// This method establishes a conext to the system and connects to the specified reader.
        /// Once a connection is waiting the user provided delegate will be called.  The caller 
        /// should use the supplied hContext and hCard to interact with their side of the interface.
        /// Once the called delegate/function as finished it returns and the Smart Card reader is 
        /// detatched, context is closed and the reference is freed.
        /// </summary>
        /// <param name="readerName">Name of the reader to connect to.</param>
        /// <param name="onProcessSCardRequest">Function to call with completed connection to the hardware.</param>
        /// <param name="args">Addtional arguments packaged into an obect to be passed to calling reference.</param>
        public static SCardFunctionReturnCodes InitWinSCardConnectionAndRunRequestProcessor(
            string readerName, SCardRequestProcessor onProcessSCardRequest, object args)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCard = IntPtr.Zero;
            SCardPreferredProtocols preferredProtocolsOut = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;

            try
            {
                // Verify  function arguments.
                if (String.IsNullOrWhiteSpace(readerName) || onProcessSCardRequest == null)
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Create a PC/SC session resource manager context.
                retCode = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("ScardEstablishContext failed", retCode);

                // open a handle to the smart card on the reader
                retCode = SCardConnect(hContext, readerName, SCardShareMode.SCARD_SHARE_SHARED,
                    SCardPreferredProtocols.SCARD_PROTOCOL_Tx, out hCard, out preferredProtocolsOut);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("SCardConnect failed", retCode);

                // SCardConnect was asked for T0 or T1 (Tx). This PCI carries the protocol actually
                // negotiated, so the delegate can pass it straight to SCardTransmit.
                SCARD_IO_REQUEST pioSendPci = new SCARD_IO_REQUEST();
                pioSendPci.dwProtocol = (uint)preferredProtocolsOut;
                pioSendPci.cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST));

                // Call the user provided delegate.
                retCode = onProcessSCardRequest(ref hContext, ref hCard, pioSendPci, args);

                // A delegate failure is rethrown, so its code is both logged and returned.
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("onProcessSCardRequest failed", retCode);
            }
            catch (Exception exc)
            {
                string errMsg = null;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "SCard Exception Occurred - " + exc.Message;
                }
                else
                {
                    // Unlike the other catches in this class, any non-SCardException overwrites
                    // retCode here, even one already set to a failure.
                    retCode = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                    errMsg = "Exception Occurred - " + exc.Message + ".";
                }

                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(errMsg);
            }
            finally
            {

                // close the Smart Card Reader
                if (hCard != IntPtr.Zero)
                    SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);

                // close the context handle.
                if (hContext != IntPtr.Zero)
                    SCardReleaseContext(hContext);
            }

            return retCode;
        }

        /// <summary>
        /// Common method to verify context validity and establish a context if it is not valid.
        /// </summary>
        /// <param name="hContext">Reference to a smart card context handle variable (this handle may be created if required or be the same one used by the caller - so the caller must release their context somewhere else).</param>
        /// <param name="waitForWinSCardService">Input value is treated as a boolean determining if a call to SCardSvr related method calls have returned an error indicating there is no context 
        /// and if the context cannot be established.  A return value of true indicates that function returned with one of the noted warning, otherwise false.</param>
        /// <param name="maxRetryCount">Maximum number of times to wait for service to restart before considering it unlikely to appear.</param>
        /// <param name="serviceWaitTimeOut">Number of milliseconds to wait for wait for smart card service to restart.</param>
        /// <returns>SCARD_S_SUCCESS, SCARD_F_WAITED_TOO_LONG, SCARD_F_INTERNAL_ERROR, or a winscard error code.</returns>
        /// <remarks>Function must be called in a loop to verify success, in addition to the return value waitForWinSCardService should be observed to see if the caller must re-attempt a smart card function if value is true.
        /// </remarks>
        public static SCardFunctionReturnCodes SCardManageContextValidityAndEstablishment(
            ref IntPtr hContext, ref bool waitForWinSCardService, 
            int maxRetryCount, uint serviceWaitTimeOut)
        {
            // Caller-owned context: when hContext is invalid, a new handle is written into it, and
            // the caller must release whatever handle it ends up holding.
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                // retryCount counts service waits only. Every failed validity check or failed
                // establish sets the wait flag, so each one uses up a retry.
                int retryCount = 0;

                do
                {
                    // if the wait flag is true and we've not exceeded the service start wait count then wait for the smart card service to start
                    if (waitForWinSCardService)
                    {
                        // If we tried for the service to restart already and timed out don't keep waiting
                        if (retryCount >= maxRetryCount)
                        {
                            // Example: maxRetryCount 3 with a 10000 ms wait gives at most three
                            // waits, about 30 s (plus 3 × 500 ms on Windows 7 or older), before
                            // SCARD_F_WAITED_TOO_LONG.
                            retCode = SCardFunctionReturnCodes.SCARD_F_WAITED_TOO_LONG;
                            break;
                        }
                        else
                        {
                            ++retryCount;
                        }

                        // reset wait flag and call wait for service
                        waitForWinSCardService = false;

                        // check for eventual service startup to complete.
                        if (HSOSVersionHelper.IsWindow7OrLess())
                        {   // window 7 has shown some response issues and typically takes 350 ms to recover restart
                            // This sleep runs before every service wait on these systems, not just
                            // the first.
                            Thread.Sleep(500);
                        }

                        // Wait until smart card subsystem is available.
                        retCode = WinSCard.WaitForSmartCardService(serviceWaitTimeOut);
                        if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            waitForWinSCardService = true;
                            // In a do-while, continue jumps to the while test. retCode is not
                            // success there, so the loop runs again, and this time it goes through
                            // the retry count.
                            continue;   // check for a valid const after we wait
                        }
                    }

                    // Check the validity of the context we have
                    retCode = WinSCard.SCardIsValidContext(hContext);
                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        // These three codes mean the service itself is gone, so creating a context
                        // would fail too. The next pass waits for the service first.
                        if ((retCode == SCardFunctionReturnCodes.SCARD_E_SYSTEM_CANCELLED) || (retCode == SCardFunctionReturnCodes.SCARD_E_NO_SERVICE) || (retCode == SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED))
                        {   // The problem was we killed the supporting service, set flag and wait.
                            waitForWinSCardService = true;
                            continue;
                        }
                        else
                        {   // attempt to recreate the context.  If we failed with some other error, then we set the flag to wait for
                            // smart card service
                            retCode = WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                            // On success the loop ends through the while test, with the new handle
                            // in hContext.
                            if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed during SCardEstablishContext " + WinSCard.WinScardErrorString(retCode));
                                waitForWinSCardService = true;
                                continue;
                            }
                        }
                    }

                } while (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS);
            }
            catch(Exception ex)
            {
                // A failure code already set is kept; only an exception after a success is mapped
                // to an internal error.
                if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    retCode = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occcurred - " + ex.Message);
            }

            return retCode;
        }

        /// <summary>
        /// Method returns the smard card reader attributes.
        /// </summary>
        /// <param name="hContext">Context handle used to query smart card reader.</param>
        /// <param name="crdRdrName">Name of the card reader to retrieve attributes.</param>
        /// <param name="outSCardReaderAttribs">The output object reference containing the requested information.</param>
        /// <returns>Success or Error</returns>
        public static SCardFunctionReturnCodes GetSmartCardReaderAttributes(
            ref IntPtr hContext, string crdRdrName, bool hasCard,
            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> inHWProperties,
            out SCardReaderAttribs outSCardReaderAttribs)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            bool waitForServiceUp = false;
            SCardReaderAttribs scAttrib = null;

            try
            {
                // Verify we have a valid reader name.
                if (crdRdrName == null)
                    throw new SCardException("Card Reader Name argument is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // waitForServiceUp is false, so no service wait happens up front. hContext is passed
                // by ref and may come back as a newly established context.
                retCode = BravaRa.WinSCard.SCardManageContextValidityAndEstablishment(ref hContext, ref waitForServiceUp, 3, 10000);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("Failed to perform context validataion and establishment", retCode);

                scAttrib = new SCardReaderAttribs();
                scAttrib.CardReaderName = crdRdrName;

                // inHWProperties may be null, for example when the support check was skipped or
                // its device lookup failed.
                scAttrib.HardwareProperties = inHWProperties;

                // fill in the device management fields.                    
                scAttrib.UpdateDeviceInfo(hContext);

                // fill in the smart card fields.  Only if a card is present
                if (hasCard)
                {
                    // Device info is filled for every reader; card details only when hasCard is
                    // true. A card-detail failure drops the whole attribs object, so the reader
                    // gets no entry.
                    retCode = scAttrib.UpdateSmartCardDetails(hContext);

                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        throw new SCardException(WinSCardAPIResources.UPDATESMARTCARDDETAILSFAILED, retCode);
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card Exception Occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    
                    errMsg = "Exception Occurred: " + exc.Message + ".";
                }

                scAttrib = null;

                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(errMsg);
            }
            finally
            {
                outSCardReaderAttribs = scAttrib;
            }

            return retCode;
        }

        /// <summary>
        /// This method used the smart card API to connect to the card reader and pull the information from the ATR attribute.
        /// /// </summary>
        /// <param name="readerName">Name of the reader to obtain the smart card ATR</param>
        /// <param name="ATR">Object buffer to return SCARD_ATTR_ATR_STRING information in.</param>
        /// <param name="ATRsz">Size of the returned object buffer.</param>
        /// <returns>SCARD_S_SUCCESS or an error code.</returns>
        public static SCardFunctionReturnCodes GetSmartCardATR(string readerName, out byte[] ATR, out uint ATRsz)
        {
            // assume success if we get to a leg that fails we will return the appropriat error
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            // All three protocols are offered, so the connect succeeds whichever one the card
            // uses.
            SCardPreferredProtocols preferedProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_T0 |
                SCardPreferredProtocols.SCARD_PROTOCOL_T1 | SCardPreferredProtocols.SCARD_PROTOCOL_RAW;
            SCardPreferredProtocols activeProtocol = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            IntPtr hCard = IntPtr.Zero;

            ATR = null;
            ATRsz = 0;

            try
            {
                if (string.IsNullOrEmpty(readerName))
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Create a PC/SC session resource manager context.
                retCode = SCardEstablishContext(SCardScope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDESTABLISHCTXFAIL, retCode);

                // open a handle to the smart card on the reader
                retCode = SCardConnect(hContext, readerName, SCardShareMode.SCARD_SHARE_SHARED, preferedProtocols, out hCard, out activeProtocol);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {   // need to handle no smart card present in a more controlled way.
                    if (retCode == SCardFunctionReturnCodes.SCARD_W_REMOVED_CARD)
                    {
                        // A removed card is not an error: the method returns success with ATR null
                        // and ATRsz 0, so callers must check the array.
                        NLog.LogManager.GetCurrentClassLogger()?.Warn("No Smart Card present in Reader '" + readerName + "'");
                        // lets just let hCard be zero and we will return SCARD_S_SUCCESS with no ATR data
                        hCard = IntPtr.Zero;
                        retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    }
                    else
                        throw new SCardException(WinSCardAPIResources.SCARDCONNECTFAIL, retCode);
                }
                else
                {
                    // Get the attribute for ATR information
                    retCode = GetAttribArray(hCard, 
                        SCardAtrributes.SCARD_ATTR_ATR_STRING, out ATR, out ATRsz);

                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        throw new SCardException(WinSCardAPIResources.SCARDCONNECTFAIL, retCode);
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                ATR = null;
                ATRsz = 0;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                // close the Smart Card Reader
                if (hCard != IntPtr.Zero)
                {
                    SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                    hCard = IntPtr.Zero;
                }

                // close the context handle.
                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                    hContext = IntPtr.Zero;
                }
            }

            return retCode;
        }

        public static SCardFunctionReturnCodes GetSmartCardATRString(string readerName, out string ATR)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            ATR = null;

            byte[] ATROut = null;
            uint ATRsz = 0;

            try
            {
                if (string.IsNullOrEmpty(readerName))
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                retCode = GetSmartCardATR(readerName, out ATROut, out ATRsz);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.GETSCARDATRFAIL, retCode);


                // ATROut is null here when GetSmartCardATR reported a removed card as success.
                ATR = ConversionUtilities.ByteArrayToHexString(ATROut, " ");
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if(retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return retCode;
        }

        /// <summary>
        /// Decodes an ISO 7816-3 ATR into outATR. On an exception, outATR stays partly filled,
        /// because it is not reset in the catch.
        /// </summary>
        public static SCardFunctionReturnCodes DecodeATR(byte[] ATR, uint ATRsz, out SCardATR outATR)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            // Loop and track variables used to decode ATR
            int index = 0, j = 0;
            uint protoNum = 0;
            string outStr = null;

            byte recievedFi = 0, recievedDi = 0;
            List<INTFVAL> entries = null;

            // ATR supplied as null.
            outATR = null;

            try
            {
                if (ATR == null || ATRsz == 0 || ATRsz < 2)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Checks for TS, the first ATR byte, which can only be the direct-convention or
                // inverse-convention value.
                if (ATR[0] != SCardATRConstants.TS_DIRECT && ATR[0] != SCardATRConstants.TS_INVERSE)
                    throw new SCardException(WinSCardAPIResources.INVALIDATR, SCardFunctionReturnCodes.SCARD_E_INVALID_ATR);

                // Table 8 of ISO 7816-3
                //14518:1998 Identification cards — Integrated circuit cards — Part 3: Cards with contacts — Electrical interface 
                //                            and transmission protocols.
                uint[] FTable = { /*0*/372, /*1*/372, /*2*/558, /*3*/744, /*4*/1116, /*5*/1488, /*6*/1860, /*7*/0,
                                      /*8*/0, /*9*/512, /*10*/768, /*11*/1024, /*12*/1536, /*13*/2048, /*14*/0, /*15*/0 };

                // Table 9 ISO 7816-3
                byte[] DTable = { /*0*/0, /*1*/1, /*2*/2, /*3*/4, /*4*/8, /*5*/16, /*6*/32, /*7*/64,
                                      /*8*/12, /*9*/20, /*10*/0, /*11*/0, /*12*/0, /*13*/0, /*14*/0, /*15*/0 };

                // Table 10 ISO 7816-3
                double[] MaxFreqTable = { /*0*/ 4, /*1*/ 5, /*2*/ 6, /*3*/ 7, /*4*/12, /*5*/16, /*6*/20, /*7*/0,
                                              /*8*/ 0, /*9*/ 5,/*10*/7.5,/*11*/10,/*12*/15,/*13*/20,/*14*/ 0, /*15*/0 };

                // Table 11 ISO 7816:3 3rd Edition
                string[] tableClassIndicator = new string[] { "not supported", "state L", "state H", "no preference" };

                // The ATR satisfies the minimum number of characters (2) this indicate the convention and formatting character T0.
                outATR = new SCardATR();
                outATR.TS = ATR[0];            // TS 
                outATR.T0 = ATR[1];            // T0
                // Seeding TDi with T0 lets the Y1 presence bits in T0's high nibble drive the
                // first pass, just as each TDi's high nibble drives the later passes.
                outATR.TDi = ATR[1];            // See code at 1st WHILE loop.
                outATR.TAi = 0;                 // Not known until we read TD1.
                outATR.protocolNo = 1;          // Protocol version for TDi value (T in the table == nulll when 1st protocol string from card).
                outATR.TCK = 0;                 // Not known until we read last ATR, actually 1st while loop may combine but I would rather use the looping param to keep track.
                outATR.Y1 = (byte)(outATR.T0 >> 4); // Check the upper nibble w/ table B.1.1, 2.
                outATR.historicalByteSz = (byte)(outATR.T0 & 0x0f);    // Records the number of historical characters... we will use to read them later.

                index = 1;  // have consumed ATR index 0 in init
                protoNum = 0;
                // index always points at the last byte consumed and starts on T0. Each optional
                // byte is read only after index is incremented.
                outStr = null;

                // check for interface byte pairs TAi, TBi, TCi, or TDi and decode the next protocol supported.
                while (index < ATRsz)
                {
                    // reset storage/list of values decoded in the tables based on bits observed in the TD onto the display
                    outStr = null;

                    // check for TAi is present
                    if ((outATR.TDi | SCardATRConstants.TAMASK) == 255)
                    {
                        // (TDi | MASK) == 255 holds only when TDi has every bit that MASK lacks.
                        // The TB, TC and TD tests use the same pattern.
                        index += 1;
                        outStr = "TA" + outATR.protocolNo;

                        if (outATR.TAiVec == null)
                            outATR.TAiVec = new List<INTFVAL>();

                        // Each interface byte is stored with the protocol from the TD before it (0
                        // before the first TD) and the group number used in its label, e.g. "TA2".
                        outATR.TAiVec.Add(new INTFVAL((byte)protoNum, outATR.protocolNo, ATR[index], outStr));
                        outATR.mask |= SCardATRMask.TAIV;

                    }

                    // check for TBi is present
                    if ((outATR.TDi | SCardATRConstants.TBMASK) == 255)
                    {
                        index++;
                        outStr = "TB" + outATR.protocolNo;

                        if (outATR.TBiVec == null)
                            outATR.TBiVec = new List<INTFVAL>();

                        outATR.TBiVec.Add(new INTFVAL((byte)protoNum, outATR.protocolNo, ATR[index],outStr));
                        outATR.mask |= SCardATRMask.TBIV;
                    }

                    // check for TCi is present
                    if ((outATR.TDi | SCardATRConstants.TCMASK) == 255)
                    {
                        index++;
                        outStr = "TC" + outATR.protocolNo;

                        if (outATR.TCiVec == null)
                            outATR.TCiVec = new List<INTFVAL>();

                        outATR.TCiVec.Add(new INTFVAL((byte)protoNum, outATR.protocolNo, ATR[index],outStr));
                        outATR.mask |= SCardATRMask.TCIV;
                    }


                    // Without a TD byte, no further interface bytes follow and decoding moves on
                    // to the historical bytes.
                    if ((outATR.TDi | SCardATRConstants.TDMASK) != 255)
                        break;

                    // check for TDi is present
                    index++;
                    // The TD byte's low nibble is the protocol for the next group of interface
                    // bytes; its high nibble says which bytes follow.
                    protoNum = (byte)(ATR[index] & 0x0f);
                    outStr = "TD" + outATR.protocolNo;

                    if (outATR.TDiVec == null)
                        outATR.TDiVec = new List<INTFVAL>();

                    outATR.TDiVec.Add(new INTFVAL((byte)protoNum, outATR.protocolNo, ATR[index], outStr));
                    outATR.TDi = ATR[index];

                    // TCK is only flagged as expected here, when any TD names a protocol other
                    // than 0. The actual byte is read after the historical bytes.
                    if ((outATR.TDi & 0x0f) != 0)
                        outATR.TCK = 1;

                    // Labels count groups, so the bytes after the first TD are named TA2, TB2, and
                    // so on.
                    outATR.protocolNo += 1;
                    outStr = null;
                    outATR.mask |= SCardATRMask.TDIV;
                }


                // Boardergate index by 1 
                index++;

                // Check the size of the histiorical character field, and brose them into the ATR structure.
                // (Note there is no delimiter we are expecting n bytes as the size mentioned in T0)
                if (outATR.historicalByteSz > 0)
                {
                    // index now points at the first historical byte, one past the last interface
                    // byte. Example: if T0 announces no interface bytes and two historical bytes,
                    // they are read from positions 2 and 3. An ATR shorter than T0 announces makes
                    // Array.Copy throw, and the catch maps that to SCARD_F_UNKNOWN_ERROR.
                    Array.Copy(ATR, index, outATR.historicalBytes, 0, outATR.historicalByteSz);

                    // Decode Historical Bytes
                    if (DecodeHistoricalBytes(outATR, outATR.historicalBytes, outATR.historicalByteSz) == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        outATR.mask |= SCardATRMask.HBYTES;

                    outATR.mask |= SCardATRMask.HBYTES;
                }

                // Reset xIndex to after compression byte as calculate in previous line if needed.
                j = index + outATR.historicalByteSz;

                //If TCk is expected ATRsz must be >=
                if (outATR.TCK > 0)
                {
                    // j is the position after the historical bytes. If TCK is flagged but the ATR
                    // stops there, TCK is reset to 0 and no TCK mask bit is set.
                    if (j < ATRsz)
                    {
                        outATR.TCK = ATR[j];
                        outATR.mask |= SCardATRMask.TCK;
                    }
                    else
                        outATR.TCK = 0;

                    j += 1;
                }

                // now to deal with the extra bytes (if any)
                if (j < ATRsz && (ATRsz - j > 0))
                {
                    // Anything after TCK, or after the historical bytes when no TCK is expected,
                    // is kept as extra bytes.
                    Array.Copy(ATR, j, outATR.extra, 0, (ATRsz - j));
                    outATR.extraSz = (int)(ATRsz - j);
                    outATR.mask |= SCardATRMask.EXTRA;
                }


                if (outATR.TDiVec != null)
                {
                    // Y is the presence nibble of each TD byte, for groups 1 through 5 only.
                    entries = outATR.TDiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 1 && val.protocolNo <= 5)
                            return true;

                        return false;
                    });

                    if (entries != null && entries.Count > 0)
                    {
                        foreach (INTFVAL entry in entries)
                        {
                            entry.Y = (byte)(entry.value >> 4);
                            entry.mask |= TxnValDefs.Y;
                        }
                    }
                }

                if (outATR.TAiVec != null)
                {                   
                    entries = null;

                    entries = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TA1")
                            return true;

                        return false;
                    });

                    if (entries != null && entries.Count > 0)
                    {
                        foreach (INTFVAL entry in entries)
                        {
                            // TA1: the high nibble indexes the F and fmax tables, the low nibble
                            // indexes the D table; zero entries are reserved codes. Example: 0x11
                            // gives F 372 and D 1, so 372 cycles per ETU, about 10752 bit/s at 4
                            // MHz and 13441 bit/s at the 5 MHz maximum. Example: 0x96 gives 512/32
                            // = 16 cycles, 250000 bit/s at 4 MHz and 312500 at 5 MHz.
                            entry.Fi = FTable[(entry.value >> 4)];
                            entry.Di = DTable[(entry.value & 15)];
                            entry.FMax = (MaxFreqTable[(entry.value >> 4)]);
                            entry.cyclesETU = (entry.Fi / entry.Di);  // clock cycle in ETU (see EN 7816-3) for highest transmission rate.
                            entry.FourMHzBits = (4000000 / entry.cyclesETU);   // ... same calc result as below / no more calcs in the UI.
                            entry.FMaxMHzBits = ((entry.FMax * 1e6) / entry.cyclesETU);    // result in Hz for maximum transmission rate.
                            

                            entry.mask |= (TxnValDefs.FI | TxnValDefs.DI | TxnValDefs.FMAX | TxnValDefs.CYCETU | TxnValDefs.FOURMHZBITS | TxnValDefs.FMXMHZBITS);
                        }
                    }

 
                    // TA2
                    entries = null;
                    entries = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TA2")
                            return true;

                        return false;
                    });

                    if (entries != null && entries.Count > 0)
                    {
                        // TA2 (specific mode). The low nibble is the protocol. protoChange and
                        // protoDef hold the masked bits themselves (8 or 0, 1 or 0), not booleans.
                        // Example: 0x81 gives specProto 1, protoChange 8, protoDef 0.
                        recievedFi = (byte)(entries[0].value >> 4);
                        recievedDi = (byte)(entries[0].value & 15);

                        entries[0].specProto = recievedDi;
                        entries[0].protoChange = (byte)(recievedFi & 8);
                        entries[0].protoDef = (byte)(recievedFi & 1);

                        entries[0].mask |= (TxnValDefs.SPECPROTO | TxnValDefs.PROTOCHNG | TxnValDefs.PROTODEF);
                    }

                    entries = null;
                    entries = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 3 && val.protocolNo <= 5)
                            return true;

                        return false;
                    });

                    if (entries != null && entries.Count > 0)
                    {
                        outStr = null;

                        foreach (INTFVAL entry in entries)
                        {

                            if (entry.T == 1)
                            {
                                // For T=1 the byte is the card's IFSC, stored as its decimal
                                // value.
                                outStr = "IFSC: " + entry.value;
                            }
                            else
                            {
                                // For entries whose T is not 1, the top 2 bits are the clock-stop
                                // index and the low 6 bits are the class mask. Example: 0x43 gives
                                // clock stop 1 ("state L") and classes "A 5V B 3V".
                                recievedFi = (byte)((entry.value) >> 6);
                                recievedDi = (byte)((entry.value) % 64);

                                entry.TAiVolts = recievedDi;
                                entry.TAiClockStop = recievedFi;

                                outStr = "Clock stop: " + (recievedFi > 3 ? "Unknown" : tableClassIndicator[recievedFi])
                                    + " - Class accepted by the card: (3G) ";

                                if ((recievedDi & 1) == 1) outStr += "A 5V ";
                                if ((recievedDi & 2) == 2) outStr += "B 3V ";
                                if ((recievedDi & 4) == 4) outStr += "C 1.8V ";
                                if ((recievedDi & 8) == 8) outStr += "D RFU ";
                                if ((recievedDi & 16) == 16) outStr += "E RFU";

                                entry.mask |= (TxnValDefs.TAIVOLTS | TxnValDefs.TAICLOCK);
                            }

                            entry.TAi = outStr;
                            entry.mask |= TxnValDefs.TAISTR;
                        }
                    }
                }

                if (outATR.TBiVec != null)
                {
                    //power/current required by the card. (for T=0 and T=1 protocols)
                    entries = null;
                    entries = outATR.TBiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TB1")
                            return true;

                        return false;
                    });

                    if (entries != null)
                    {
                        foreach (INTFVAL entry in entries)
                        {
                            // TB1: the low 5 bits and the high 3 bits are stored raw, without
                            // scaling. Example: 0x25 gives 5 and 1.
                            entry.VPPVolts = (byte)((entry.value) & 31);
                            entry.VPPMilamps = (byte)((entry.value) >> 5);
                            entry.mask |= (TxnValDefs.VPPVOLTS | TxnValDefs.VPPMILAMPS);
                        }
                    }

                    // only valid for T= 1 and XX
                    entries = null;
                    entries = outATR.TBiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 3 && val.protocolNo <= 5)
                            return true;

                        return false;
                    });
                    
                    if (entries != null && entries.Count > 0)
                    {
                        foreach (INTFVAL entry in entries)
                        {
                            // For T=1, the high nibble is BWI and the low nibble is CWI. Example:
                            // 0x45 gives BWI 4 and CWI 5.
                            if (entry.T == 1)
                            {
                                // TBiVec 
                                entry.BWI = (byte)((entry.value) >> 4);
                                entry.CWI = (byte)((entry.value) % 16);
                            }
                            else
                            {
                                if (entry.protocolNo > 2 && entry.T == 15)   // T = 15
                                {
                                    entry.mask |= TxnValDefs.TRMINTVAL;  // "TRMINTVAL: Reserved for future use.
                                }
                            }
                        }
                    }
                }

                // Computed only when a TCK byte was actually read. Comparing it with TCK is left
                // to the caller.
                if ((outATR.mask & SCardATRMask.TCK) == SCardATRMask.TCK)
                    outATR.calculatedChecksum = SCardATRChecksum(ATR, ATRsz);
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);

            }

            return retCode;
        }


        /// <summary>
        /// Fills crdATR.historicalBytesContent according to the category byte, histBytes[0].
        /// DecodeATR sets the HBYTES mask whatever this returns.
        /// </summary>
        public static SCardFunctionReturnCodes DecodeHistoricalBytes(SCardATR crdATR, byte[] histBytes, int histBytesSz)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            byte tmpByte = 0;
            TLVENTRY tlvEnt = null;

            string outStr = null;

            // This check sits outside the try, so the SCardException reaches the caller instead of
            // becoming a return code. DecodeATR calls it inside its own try.
            if (crdATR == null || histBytes == null || histBytesSz == 0)
                throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

            try
            {
                // create the container to store decoded bytes.
                if (crdATR.historicalBytesContent == null)
                    crdATR.historicalBytesContent = new DECHISTBYTES();

                // Save the byte we are using to provided context.
                crdATR.historicalBytesContent.category = histBytes[0];


                // Interprit based on the Status indicator field.
                if (crdATR.historicalBytesContent.category == 0)
                {
                    // status indicator characters are appended at the end of Hisorbytes
                    if (histBytesSz >= 3)
                    {
                        // Category 0 keeps its status indicator in the last three bytes: LCS, SW1,
                        // SW2.
                        crdATR.historicalBytesContent.LCS = histBytes[histBytesSz - 3];
                        crdATR.historicalBytesContent.SW1 = histBytes[histBytesSz - 2];
                        crdATR.historicalBytesContent.SW2 = histBytes[histBytesSz - 1];

                        // Life cycle state (see cos4 smartcards state diagram)
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.NOINFO;
                        // According to Section 5 of the GP Card Spec 2.3.1

                        if (crdATR.historicalBytesContent.LCS == 0)
                        {
                            // LCS values 2 and 8 through 11 match no branch and keep NOINFO.
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.NOINFO;
                        }
                        else if (crdATR.historicalBytesContent.LCS == 1)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.CSTATE;
                        }
                        else if (crdATR.historicalBytesContent.LCS == 3)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.ISTATE;
                        }
                        else if (crdATR.historicalBytesContent.LCS == 4 || crdATR.historicalBytesContent.LCS == 6)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.OSTATE_D;
                        }
                        else if (crdATR.historicalBytesContent.LCS == 5 || crdATR.historicalBytesContent.LCS == 7)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.OSTATE_A;
                        }
                        else if (crdATR.historicalBytesContent.LCS >= 12 && crdATR.historicalBytesContent.LCS <= 15)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.TERM;
                        }
                        else if (crdATR.historicalBytesContent.LCS > 15)
                        {
                            crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.PROPRY;
                        }

                        int xIndex = 1;     // Records the next TLV entry from the historical bytes.

                        while (xIndex < histBytesSz)
                        {
                            tmpByte = histBytes[xIndex];

                            // A tag byte whose low nibble is 0 is a zero-length object and is
                            // skipped one byte at a time. Compact-TLV: high nibble is the tag, low
                            // nibble the length. Example: 0x31 0xFE gives tag 3, length 1, value
                            // FE, and moves xIndex by 2.
                            if (tmpByte == 0x00 || (tmpByte % 16) == 0)
                            {
                                //Null detection... cards have been observed responding with zero padding,
                                // so empty TLV tags are skipped.
                                ++xIndex;
                            }
                            else
                            {
                                // move the index to the next ... TLV... Tag
                                xIndex += 1;
                                // Initialize a TPDU Tag Entry with the Content of the TLV, or tag Byte from Historical Bytes
                                tlvEnt = new TLVENTRY();

                                // A failed entry is dropped, but the index still advances by its
                                // stated length, so the following objects stay aligned.
                                if (BuildTLVEntry(tmpByte, histBytes, xIndex, tlvEnt) == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                                {
                                    if (crdATR.historicalBytesContent.TLVEntries == null)
                                        crdATR.historicalBytesContent.TLVEntries = new List<TLVENTRY>();
                                    crdATR.historicalBytesContent.TLVEntries.Add(tlvEnt);
                                }

                                // Increment to the next TLV (or tag) Byte from the historical bytes.
                                xIndex += (tmpByte % 16);
                            }
                        } // end While Loop

                        crdATR.historicalBytesContent.mask |= (HistroicBytesMask.TLVOBJ |
                            HistroicBytesMask.LCSTATUS | HistroicBytesMask.SW1 | HistroicBytesMask.SW2);
                    }
                    else
                    {
                        crdATR.historicalBytesContent.mask = HistroicBytesMask.ERR_INVALSZ;
                        throw new SCardException(WinSCardAPIResources.HISTORICALBYTESZINVALID, SCardFunctionReturnCodes.SCARD_E_INVALID_VALUE);
                    }
                }
                else if (crdATR.historicalBytesContent.category  == 0x80)
                {
                    int xIndex = 1;     // Records the next TLV entry from the historical bytes.

                    while (xIndex < histBytesSz)
                    {
                        tmpByte = histBytes[xIndex];

                        // In this category only a literal 0x00 is skipped; other zero-length tags
                        // go through BuildTLVEntry and advance by one byte.
                        if (tmpByte == 0x00)
                        {
                            //Null detection..
                            ++xIndex;
                        }
                        else
                        {
                            // move the index to the next ... TLV... Tag
                            xIndex += 1;
                            // Initialize a TPDU Tag Entry with the Content of the TLV, or tag Byte from Historical Bytes
                            tlvEnt = new TLVENTRY();

                            if (BuildTLVEntry(tmpByte, histBytes, xIndex, tlvEnt) == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            {
                                if (crdATR.historicalBytesContent.TLVEntries == null)
                                    crdATR.historicalBytesContent.TLVEntries = new List<TLVENTRY>();
                                crdATR.historicalBytesContent.TLVEntries.Add(tlvEnt);
                            }

                            // Increment to the next TLV (or tag) Byte from the historical bytes.
                            xIndex += (tmpByte % 16);
                        }
                    } // end While Loop

                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.TLVOBJ;
                }
                else if (crdATR.historicalBytesContent.category == 0x10)
                {
                    // Status Identfier is a reference, how to decode but can be one, or four byte
                    crdATR.historicalBytesContent.dataRef = histBytes[1];

                    // Only the single byte after the category is stored, even though a reference
                    // may be longer.
                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.DATAREF;
                }
                else if (crdATR.historicalBytesContent.category >= 0x81 && crdATR.historicalBytesContent.category <= 0x8f)
                {
                    // Has an RFU Identifier
                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.RFU;
                }
                else
                {
                    // Printable ASCII is kept, every other byte becomes '.', and the text is
                    // quoted. The loop stops before the last byte: 'A','B',0x01,'Z' gives "AB." in
                    // quotes, and a single byte leaves outStr null.
                    outStr = null;
                    //histBytes,0,histBytesSz-1
                    for (int j = 0; j < (histBytesSz - 1); j++)
                    {
                        if (j == 0)
                            outStr += "\"";

                        if ((histBytes[j] >= 0x20) && (histBytes[j] <= 0x7e))
                            outStr += (char)histBytes[j];
                        else
                            outStr += ".";

                        if (j + 1 >= (histBytesSz - 1))
                            outStr += "\"";
                    }

                    crdATR.historicalBytesContent.proprietaryFormat = outStr;
                    // Assignment, not OR, so any mask bits set earlier are replaced.
                    crdATR.historicalBytesContent.mask = HistroicBytesMask.PROPFORMAT;
                }
            }
            catch(Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);

            }

            return retCode;
        }

        /// <summary>
        /// offset points at the first value byte, just after the tag byte. The value copy throws
        /// when the stated length runs past histBytes, and the entry then comes back as a failure.
        /// </summary>
        public static SCardFunctionReturnCodes BuildTLVEntry(byte TLV, byte[] histBytes, int offset, TLVENTRY tmpEnt)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (histBytes == null || tmpEnt == null)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                tmpEnt.mask = TlvEntryDefs.UNKNOWN;
                // Example: 0x73 gives tag 7 and length 3.
                tmpEnt.tag = (TLVTAG)(TLV / 16);
                tmpEnt.len = (byte)(TLV % 16);


                if(tmpEnt.len > 0)
                {
                    tmpEnt.value = new byte[tmpEnt.len];
                    Array.Copy(histBytes, offset, tmpEnt.value, 0, tmpEnt.len);
                }

                if (tmpEnt.tag == TLVTAG.CSDBYTE)
                {
                    tmpEnt.mask = TlvEntryDefs.EXTRA1;
                    // Assignment replaces UNKNOWN; extra1 is bits 1 to 3 of the first value byte.
                    tmpEnt.extra1 = (byte)((histBytes[offset] >> 1) & 0x07);
                }

                if (tmpEnt.tag == TLVTAG.CRDCAP)
                {
                    if (tmpEnt.len >= 2)
                    {
                        tmpEnt.mask |= TlvEntryDefs.EXTRA1;
                        // Bits 5 and 6 of the second value byte.
                        tmpEnt.extra1 = (byte)((histBytes[offset + 1] & 0x60) >> 5);
                    }

                    if (tmpEnt.len >= 3)
                    {
                        tmpEnt.mask |= TlvEntryDefs.EXTRA2;
                        tmpEnt.extra2 = (byte)((histBytes[offset + 2] >> 3) & 0x03);
                        tmpEnt.mask |= TlvEntryDefs.EXTRA3;
                        // Low 3 bits plus one, wrapping within 3 bits: a value whose low bits are
                        // 2 gives 3, and one whose low bits are 7 gives 0.
                        tmpEnt.extra3 = (byte)(((histBytes[offset + 2]) + 1) & 0x07);
                    }
                }
            }
                catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return retCode;
        }

        /// <summary>
        /// Method caluclates the ATR checksum provided by the TCK field.
        /// </summary>
        /// <param name="cardATR">Returned Card ATR value to compute the checksum for.</param>
        /// <param name="cardATRsz">Number of bytes in the cardATR array.</param>
        /// <returns>Caluclated Checksum.</returns>
        public static byte SCardATRChecksum(byte[] cardATR, uint cardATRsz)
        {
            byte res = 0x00;

            try
            {
                // parameter check.
                if (cardATR == null || cardATR.Length == 0 || cardATRsz == 0)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Starting from byte 0 and then XOR-ing it again in the loop cancels it. The
                // result is the XOR of bytes 1 through cardATRsz-2, which equals TCK when TCK is
                // the last counted byte. Example: 3B 81 80 01 80 80 gives 81^80^01^80 = 0x80,
                // matching the last byte. Extra bytes after TCK are folded in too.
                res = cardATR[0];

                for (uint i = 0; i < (cardATRsz) - 1; i++)
                {
                    res ^= cardATR[i];
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;
                // A failure returns 0, which cannot be told apart from a real checksum of 0.
                res = 0x00;

                if (exc.GetType() == typeof(SCardException))
                {
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return res;
        }


        /// <summary>
        /// hndCtx is passed as the handle for SCardGetAttrib; GetSmartCardATR passes a card handle.
        /// On success, attribBuf is a managed copy, and the native buffer is freed in finally on
        /// every path.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribArray(IntPtr hndCtx,
            uint attribID, out byte[] attribBuf, out uint attribBufSz)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            
            // SCARD_AUTOALLOCATE makes winscard allocate the buffer and return its address in
            // pbAttr. That memory must go back through SCardFreeMemory, not Marshal.FreeHGlobal.
            uint attributeBufferLength = SCARD_AUTOALLOCATE;
            IntPtr pbAttr = IntPtr.Zero;
            byte[] tmpBytes = null;

            attribBuf = null; 
            attribBufSz = 0;

            try
            {

                if (hndCtx == IntPtr.Zero)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // retrieve the context attributes.
                retCode = SCardGetAttrib(hndCtx, attribID, ref pbAttr, ref attributeBufferLength);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDGETATTRIBFAIL, retCode);

                // A zero length leaves attribBuf null and attribBufSz 0 while still returning
                // success.
                if (attributeBufferLength > 0)
                {
                    tmpBytes = new byte[attributeBufferLength];
                    Marshal.Copy(pbAttr, tmpBytes, 0, (int)attributeBufferLength);

                    attribBuf = tmpBytes;
                    attribBufSz = attributeBufferLength;
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                // free memory we allocated when retrieving the context attrib.
                if (pbAttr != IntPtr.Zero)
                    SCardFreeMemory(hndCtx, pbAttr);
            }

            return retCode;

        }

        /// <summary>
        /// Reads a value of at most 4 bytes with no separate buffer. pbAttr itself serves as the
        /// storage.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribDWORD(IntPtr hndCtx, uint attribID, out uint value)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            value = 0;

            try
            {
                IntPtr pbAttr = IntPtr.Zero;
                // Not autoallocate: with a fixed length of 4, ref pbAttr makes winscard write the
                // attribute bytes into the IntPtr variable itself.
                uint attributeBufferLength = sizeof(UInt32);

                if (hndCtx == IntPtr.Zero)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);


                // retrieve the context attributes.
                retCode = SCardGetAttrib(hndCtx, attribID, ref pbAttr, ref attributeBufferLength);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDGETATTRIBFAIL, retCode);

                // The cast reads those bytes back. The variable started at zero, so on 64-bit the
                // upper half stays zero.
                value = (uint)pbAttr;
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return retCode;
        }

        /// <summary>
        /// SCARD_E_REQUEST_NOT_SUPPORTED is passed through as the return code with attribStr null;
        /// every other failure is logged.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribString(IntPtr hndCtx, uint attribID, out string attribStr)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            uint attributeBufferLength = SCARD_AUTOALLOCATE;
            IntPtr pbAttr = IntPtr.Zero;

            attribStr = null;

            try
            {

                if (hndCtx == IntPtr.Zero)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // retrieve the context attributes.
                retCode = SCardGetAttrib(hndCtx, attribID, ref pbAttr, ref attributeBufferLength);

                switch(retCode)
                {
                    case SCardFunctionReturnCodes.SCARD_S_SUCCESS:
                    case SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED:
                        break;

                    default:
                        throw new SCardException(WinSCardAPIResources.SCARDGETATTRIBFAIL, retCode);
                }

                if(retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    if (attributeBufferLength > 0)
                    {
                        byte[] tmpBytes = new byte[attributeBufferLength];
                        Marshal.Copy(pbAttr, tmpBytes, 0, (int)attributeBufferLength);

                        // The whole returned length is decoded, so a terminating null byte counted
                        // in that length stays in the string.
                        attribStr = Encoding.ASCII.GetString(tmpBytes, 0, (int)attributeBufferLength);

                        tmpBytes = null;
                    }
                }
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }
            finally
            {
                // free memory we allocated when retrieving the context attrib.
                if (pbAttr != IntPtr.Zero)
                    SCardFreeMemory(hndCtx, pbAttr);
            }

            return retCode;

        }

        public static SCardFunctionReturnCodes GetAttribByte(IntPtr hndCtx, uint attribID, out byte byteVal)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            byteVal = 0;

            try
            {
                IntPtr pbAttr = IntPtr.Zero;
                // The attribute is written into pbAttr's own storage, as in GetAttribDWORD.
                uint attributeBufferLength = 4;

                if (hndCtx == IntPtr.Zero)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);


                // retrieve the context attributes.
                retCode = SCardGetAttrib(hndCtx, attribID, ref pbAttr, ref attributeBufferLength);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException(WinSCardAPIResources.SCARDGETATTRIBFAIL, retCode);

                // Keeps only the low-order byte of what was written; on little-endian Windows that
                // is the first attribute byte.
                byteVal = (byte)pbAttr;
            }
            catch (Exception exc)
            {
                string errMsg = string.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    retCode = (exc as SCardException).returnCode;
                    errMsg = "Smart Card exception occurred: " + exc.Message;
                }
                else
                {
                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retCode = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;

                    errMsg = "Exception occurred: " + exc.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return retCode;
        }
        #endregion
    }
}
