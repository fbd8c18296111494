/*
 * Holds a snapshot of one PC/SC smart card reader and the card in it. The snapshot is filled by
 * querying the WinSCard wrapper and read back through properties that each take the same lock. A
 * caller sets CardReaderName first. UpdateDeviceInfo then uses a resource manager context to fill
 * the reader's type and instance id. UpdateSmartCardDetails either connects to the named reader
 * itself or takes a card handle that is already open, runs UpdateATRAndSCardInfo and then
 * UpdateAttribs, and disconnects. Every update method logs failures through NLog and returns an
 * SCardFunctionReturnCodes value instead of throwing, and each update and each property read locks
 * separately, so reading several properties can mix values from different updates.
 */
using System;
using System.Linq;
using NLog;
using System.Text;
using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;



namespace BravaRa
{
    /// <summary>
    /// Each instance describes one reader. Fields stay at their initializers or defaults (zero,
    /// false or null) until an update method fills them. An update that stops partway leaves the
    /// fields it already reached refreshed and the rest holding whatever they held before.
    /// </summary>
    public class SCardReaderAttribs
    {
        #region Class members
        /// <summary>
        /// We want a lock for this class so that only one thread at a time
        /// when setting or getting data
        /// </summary>
        private Object _guard = new Object();
        /// <summary>
        /// The PC/SC reader name passed to SCardConnect, SCardGetDeviceTypeId and
        /// SCardGetReaderDeviceInstanceId. The connecting UpdateSmartCardDetails overload refuses a
        /// null or empty value, while UpdateDeviceInfo passes it on as it is.
        /// </summary>
        string _cardReaderName;
        /// <summary>
        /// Starts with dwProtocol and cbPciLength both zero, and no method in this class assigns it
        /// afterwards, so Proto reports these initial values.
        /// </summary>
        SCARD_IO_REQUEST _proto = new SCARD_IO_REQUEST() { dwProtocol = 0, cbPciLength = 0 };
        /// <summary>
        /// Filled only by SCardGetDeviceTypeId inside UpdateDeviceInfo, and set back to zero
        /// whenever that method fails.
        /// </summary>
        uint _crdRdrTypeID;
        /// <summary>
        /// UpdateDeviceInfo replaces this with a fresh 512-byte zero buffer on each call and sets
        /// it to null when the instance id lookup fails. _devInstIDSz follows it as the capacity or
        /// returned length, or zero.
        /// </summary>
        byte[] _devInstID;
        uint _devInstIDSz;
        /// <summary>
        /// Text form of the device instance id. It can also hold the reader name behind a fixed
        /// prefix, or the word UNSUPPORTED, when the real id cannot be read. StrDevInstID lets
        /// outside code overwrite it.
        /// </summary>
        string _strDevInstID;
        /// <summary>
        /// UpdateAttribs splits this 32-bit value into _dataChannel from the upper 16 bits and
        /// _channelNumber from the lower 16 bits.
        /// </summary>
        uint _channelID;
        uint _dataChannel;
        uint _channelNumber;
        uint _mechCharacteristics;
        uint _blockWaitingTime;
        uint _curClockRate;
        uint _curCharWaitTime;
        uint _curBitRateConvFactor;
        uint _curEBCEnc;
        uint _curClockConvFactor;
        uint _curByteSzInfoCardSz;
        uint _curByteSzInfoDeviceSz;
        uint _curGuardTime;
        /// <summary>
        /// Kept raw as read; _currentRFU, _currentProtocolTypeT0 and _currentProtocolTypeT1 are
        /// derived from its bits in UpdateAttribs.
        /// </summary>
        uint _curProtocolType;
        bool _currentProtocolTypeT0;
        bool _currentProtocolTypeT1;
        uint _currentRFU;
        uint _curWorkWaitTime;
        uint _defaultClockRate;
        uint _defaultDataRate;
        string _crdRdrFriendlyName;
        uint _deviceUnitIndex;
        byte _interfaceStatus;
        byte _cardPresence;
        byte _cardType;
        uint _maxClockRate;
        uint _maxDataRate;
        uint _maxByteSzInfoDeviceSz;
        uint _powerMngmntSupport;
        /// <summary>
        /// Kept raw as read; _supportedRFU and the two supported-protocol flags are derived from it
        /// with the same bit layout as the current protocol type.
        /// </summary>
        uint _supportedProtocolTypes;
        bool _supportedProtocolTypeT0;
        bool _supportedProtocolTypeT1;
        uint _supportedRFU;
        /// <summary>
        /// Unlike the other attributes, the three vendor strings are given fixed text when the
        /// reader answers SCARD_E_REQUEST_NOT_SUPPORTED.
        /// </summary>
        string _vendorIFDSerialNo;
        string _vendorIFDType;
        /// <summary>
        /// Formatted into _vendorIFDVersionString as three dot-separated numbers taken from its top
        /// byte, next byte and low 16 bits.
        /// </summary>
        uint _vendorIFDVersion;
        string _vendorIFDVersionString;
        string _vendorName;
        /// <summary>
        /// Filled together with _rawCardATRSz by one attribute read; _ATRString and _decodedCardATR
        /// are both derived from these bytes.
        /// </summary>
        byte[] _rawCardATR;
        uint _rawCardATRSz;
        string _ATRString;
        SCardATR _decodedCardATR;
        /// <summary>
        /// The card description IdentifyCardType returns for the current ATR. It is null when no
        /// entry matches or identification fails.
        /// </summary>
        ISCardInfo _scInfo;
        /// <summary>
        /// Only HardwareProperties reads or replaces this; none of the update methods here fill it.
        /// </summary>
        Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> _hwProperties;
        #endregion

        #region Class Constructors
        /// <summary>
        /// Leaves every field at its initializer or default; CardReaderName has to be set before
        /// the updates that talk to a reader are useful.
        /// </summary>
        public SCardReaderAttribs()
        {
        }

        #endregion

        #region Class properties
        /// <summary>
        /// The one reader name all update methods use; assigning a new name does not clear values
        /// gathered for the previous one.
        /// </summary>
        public string CardReaderName
        {
            get
            {
                // Taking _guard here means a read waits while an update method holds the lock for
                // its whole run of PC/SC calls.
                lock (_guard) 
                {
                    return _cardReaderName; 
                }
            }
            set
            {
                lock (_guard) 
                {
                    _cardReaderName = value;
                }
            }
        }

        /// <summary>
        /// Zero until UpdateDeviceInfo completes its type id lookup; a failure in that method
        /// resets it to zero.
        /// </summary>
        public uint CrdRdrTypeID
        {
            get
            {
                lock (_guard)
                {
                    return _crdRdrTypeID; 
                }
            }
        }

        /// <summary>
        /// Returns the stored array itself, so the lock covers only fetching the reference, not
        /// later use of the bytes. Null after a failed or unavailable lookup.
        /// </summary>
        public byte[] DevInstID
        {
            get
            {
                lock (_guard)
                {
                    return _devInstID;
                }
            }
        }

        /// <summary>
        /// 512 when the lookup was skipped or has not yet changed it, zero after a failure,
        /// otherwise the length the lookup left in it.
        /// </summary>
        public uint DevInstIDSz
        {
            get
            {
                lock (_guard)
                {
                    return _devInstIDSz;
                }
            }
        }

        /// <summary>
        /// One of the few properties with a setter, so an outside value replaces what
        /// UpdateDeviceInfo derived until the next UpdateDeviceInfo call overwrites it.
        /// </summary>
        public string StrDevInstID
        {
            get
            {
                lock (_guard)
                {
                    return _strDevInstID;
                }
            }
            set
            {
                lock(_guard)
                {
                    _strDevInstID = value;
                }
            }
        }

        /// <summary>
        /// Reports the initial zero protocol and zero length, since nothing in this class assigns
        /// _proto.
        /// </summary>
        public SCARD_IO_REQUEST Proto
        {
            get { 
                lock (_guard) 
                {
                    return _proto; 
                } 
            } 
        }

        public uint ChannelID
        {
            get 
            {
                lock (_guard)
                {
                    return this._channelID; 
                }
            }
        }

        /// <summary>
        /// Upper half of ChannelID shifted down: a ChannelID of 0x00200001 gives 0x20 (32) here.
        /// </summary>
        public uint DataChannel
        {
            get
            {
                lock (_guard)
                {
                    return _dataChannel;
                }
            }
        }

        /// <summary>
        /// Lower half of ChannelID: a ChannelID of 0x00200001 gives 1 here.
        /// </summary>
        public uint ChannelNumber
        {
            get 
            {
                lock (_guard)
                {
                    return this._channelNumber; 
                } 
            }
        }

        public uint MechCharacteristics
        {
            get
            {
                lock (_guard)
                {
                    return _mechCharacteristics;
                }
            }
        }

        public uint BlockWaitingTime
        {
            get
            {
                lock (_guard)
                {
                    return _blockWaitingTime;
                }
            }
        }

        public uint CurClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _curClockRate;
                }
            }
        }

        public uint CurCharWaitTime
        {
            get
            {
                lock (_guard)
                {
                    return _curCharWaitTime;
                }
            }
        }

        public uint CurBitRateConvFactor
        {
            get 
            {
                lock (_guard)
                {
                    return _curBitRateConvFactor;
                }
            }
        }

        public uint CurEBCEnc
        {
            get
            {
                lock (_guard)
                {
                    return _curEBCEnc;
                }
            }
        }

        public uint CurClockConvFactor
        {
            get 
            {
                lock (_guard)
                {
                    return _curClockConvFactor;
                }
            }
        }

        public uint CurByteSzInfoCardSz
        {
            get 
            {
                lock (_guard)
                {
                    return _curByteSzInfoCardSz; 
                }
            }
        }

        public uint CurByteSzInfoDeviceSz
        {
            get 
            {
                lock (_guard)
                {
                    return _curByteSzInfoDeviceSz; 
                }
            }
        }

        public uint CurGuardTime
        {
            get 
            {
                lock (_guard)
                {
                    return _curGuardTime;
                }
            }
        }

        /// <summary>
        /// The raw attribute; CurrentRFU, CurrentProtocolTypeT0 and CurrentProtocolTypeT1 expose
        /// the parts split out of it.
        /// </summary>
        public uint CurProtocolType
        {
            get
            {
                lock (_guard)
                {
                    return _curProtocolType;
                }
            }
        }

        public uint CurWorkWaitTime
        {
            get 
            {
                lock (_guard)
                {
                    return _curWorkWaitTime;
                }
            }
        }
        public uint DefaultClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _defaultClockRate;
                }
            }
        }

        public uint DefaultDataRate
        {
            get
            {
                lock (_guard)
                {
                    return _defaultDataRate;
                }
            }
        }

        /// <summary>
        /// UpdateAttribs has already removed null characters from both ends of this name.
        /// </summary>
        public string CrdRdrFriendlyName
        {
            get
            { 
                lock (_guard)
                {
                    return _crdRdrFriendlyName;
                }
            }
        }

        public uint DeviceUnitIndex
        {
            get
            {
                lock (_guard)
                {
                    return _deviceUnitIndex;
                }
            }
        }

        /// <summary>
        /// Read as a single byte with GetAttribByte, as are CardPresence and CardType.
        /// </summary>
        public byte InterfaceStatus
        {
            get
            {
                lock (_guard)
                {
                    return _interfaceStatus;
                }
            }
        }

        public byte CardPresence
        {
            get
            {
                lock (_guard)
                {
                    return _cardPresence;
                }
            }
        }

        public byte CardType
        {
            get
            {
                lock (_guard)
                {
                    return _cardType;
                }
            }
        }

        public uint MaxClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _maxClockRate;
                }
            }
        }

        public uint MaxDataRate
        {
            get
            {
                lock (_guard)
                {
                    return _maxDataRate;
                }
            }
        }

        public uint MaxByteSzInfoDeviceSz
        {
            get
            {
                lock (_guard)
                {
                    return _maxByteSzInfoDeviceSz;
                }
            }
        }

        public uint PowerMngmntSupport
        {
            get
            {
                lock (_guard)
                {
                    return _powerMngmntSupport;
                }
            }
        }

        /// <summary>
        /// The raw supported-protocol mask; SupportedRFU and the two supported flags are decoded
        /// from it.
        /// </summary>
        public uint SupportedProtocolTypes
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypes;
                }
            }
        }

        /// <summary>
        /// Holds 00000000 when the reader answers that the serial number request is not supported.
        /// </summary>
        public string VendorIFDSerialNo
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDSerialNo;
                }
            }
        }

        /// <summary>
        /// Holds the text Vendor IFD Type Unknown when the reader does not support this request.
        /// </summary>
        public string VendorIFDType
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDType;
                }
            }
        }

        public uint VendorIFDVersion
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDVersion;
                }
            }
        }

        /// <summary>
        /// Built from VendorIFDVersion; a version of 0x01020304 reads as 1.2.772.
        /// </summary>
        public string VendorIFDVersionString
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDVersionString;
                }
            }
        }

        /// <summary>
        /// Holds the text Vendor Name Unknown when the reader does not support this request.
        /// </summary>
        public string VendorName
        {
            get
            {
                lock (_guard)
                {
                    return _vendorName;
                }
            }
        }

        /// <summary>
        /// Returns the stored array reference; RawCardATRSz is the length the same read reported.
        /// </summary>
        public byte[] RawCardATR
        {
            get
            {
                lock (_guard)
                {
                    return _rawCardATR;
                }
            }
        }

        public uint RawCardATRSz
        {
            get 
            {
                lock (_guard)
                {
                    return _rawCardATRSz; 
                }
            }
        }

        /// <summary>
        /// Not cleared at the start of UpdateATRAndSCardInfo, so after a failed ATR read it still
        /// describes the card seen before.
        /// </summary>
        public string ATRString
        {
            get 
            {
                lock (_guard)
                {
                    return _ATRString; 
                }
            }
        }

        /// <summary>
        /// Null after a failed ATR read, because the update clears it before reading.
        /// </summary>
        public SCardATR DecodedCardATR
        {
            get 
            {
                lock (_guard)
                {
                    return _decodedCardATR; 
                }
            }
        }

        /// <summary>
        /// Can be null even after a successful update, when the identification lookup found no
        /// entry for the ATR.
        /// </summary>
        public ISCardInfo CardInfo
        {
            get
            {
                lock (_guard)
                {
                    return _scInfo;
                }
            }
        }

        /// <summary>
        /// Top 12 bits of SupportedProtocolTypes, left in place rather than shifted down.
        /// </summary>
        public uint SupportedRFU
        {
            get
            {
                lock (_guard)
                {
                    return _supportedRFU;
                }
            }
        }

        public bool SupportedProtocolTypeT0
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypeT0;
                }
            }
        }

        public bool SupportedProtocolTypeT1
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypeT1;
                }
            }
        }

        /// <summary>
        /// Top 12 bits of CurProtocolType, left in place rather than shifted down.
        /// </summary>
        public uint CurrentRFU
        {
            get
            {
                lock (_guard)
                {
                    return _currentRFU;
                }
            }
        }

        public bool CurrentProtocolTypeT0
        {
            get
            {
                lock (_guard)
                {
                    return _currentProtocolTypeT0;
                }
            }
        }

        public bool CurrentProtocolTypeT1
        {
            get
            {
                lock (_guard)
                {
                    return _currentProtocolTypeT1;
                }
            }
        }

        /// <summary>
        /// Guards only fetching or replacing the dictionary reference; adding or removing entries
        /// through the returned dictionary happens outside _guard.
        /// </summary>
        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties
        {
            get 
            {
                lock (_guard)
                {
                    return _hwProperties; 
                }
            }
            set 
            {
                lock (_guard)
                {
                    _hwProperties = value;
                }
            }
        }

        #endregion

        #region Class public methods

        /// <summary>
        /// Function to update the supplied SCardContext with the
        /// Smart Card specific details for the PC/SC part of this
        /// class
        /// </summary>
        /// <param name="hContext"></param>
        /// <returns></returns>
        public SCardFunctionReturnCodes UpdateSmartCardDetails(IntPtr hContext)
        {
            // Connects to the reader named by _cardReaderName, reads the ATR and card info, then
            // the reader attributes, and disconnects any handle it opened. Returns SCARD_S_SUCCESS
            // or the first failing code; errors are logged, not thrown.
            SCardFunctionReturnCodes rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SCardPreferredProtocols preferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
            SCardPreferredProtocols activeProtocol;
            // Stays zero unless SCardConnect hands back a card handle, and the finally block
            // disconnects only when it is non-zero, so only a connection made by this call is
            // closed.
            IntPtr hCardContext = IntPtr.Zero;

            try
            {
                // A zero context is rejected before any PC/SC call, and SCARD_E_INVALID_PARAMETER
                // comes back through the catch block.
                if(hContext == IntPtr.Zero)
                {
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS,
                        SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }
                if(String.IsNullOrEmpty(_cardReaderName))
                {
                    throw new SCardException(WinSCardAPIResources.CARDRDRNAMENOTSET,
                        SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }
                //
                // Get the actual card in the reader.
                //
                preferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_Tx | SCardPreferredProtocols.SCARD_PROTOCOL_RAW;
                // Shared mode lets other applications keep using the reader during the query. The
                // protocol mask offers T=0 or T=1 as well as raw, so the driver can settle on
                // whichever the card accepts.
                rtnCde = WinSCard.SCardConnect(hContext, _cardReaderName,
                    SCardShareMode.SCARD_SHARE_SHARED, preferredProtocols,
                    out hCardContext, out activeProtocol);
                // If the connect fails, ATR and attribute reads are skipped and the connect
                // failure code is returned after logging.
                if(rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDCONNECTFAIL, rtnCde);
                }
                // The ATR comes first and the attributes second. Each call takes _guard on its
                // own, so another thread can read in between and see a new ATR alongside the
                // earlier attribute values.
                rtnCde = UpdateATRAndSCardInfo(hCardContext);
                if(rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.UPDATEATRANDSCARDINFOFAILED,
                        rtnCde);
                }
                // Here an attribute failure is an error that becomes the returned code, unlike the
                // overload that takes an existing card handle.
                rtnCde = UpdateAttribs(hCardContext);
                if(rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.UPDATEATTRIBSFAILED, rtnCde);
                }
            }
            catch (Exception ex)
            {
                String msg = String.Empty;
                // Compares the exact type, so only an SCardException itself supplies its own
                // return code. Any other exception, including a class derived from SCardException,
                // becomes SCARD_F_UNKNOWN_ERROR unless rtnCde already holds a failure.
                if (ex.GetType() == typeof(SCardException))
                {
                    rtnCde = (ex as SCardException).returnCode;
                    msg = "Smart Card exception occurred: " + ex.Message;
                }
                else
                {
                    if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                     rtnCde = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                   msg = "Exception occurred: " + ex.Message +".";
                }

                // The error is logged and swallowed; the caller learns of the failure only from
                // the returned code.
                Logger logger = LogManager.GetCurrentClassLogger();
                if(logger != null)
                {
                    logger.Error(msg);
                }                
            }
            finally
            {
                SCardFunctionReturnCodes disconRtn = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                if(hCardContext != IntPtr.Zero)
                {
                    // SCARD_LEAVE_CARD ends the connection without resetting or powering down the
                    // card. A failed disconnect is only logged and does not change the returned
                    // code.
                    disconRtn = WinSCard.SCardDisconnect(hCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                    if(disconRtn != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        if(logger != null)
                        {
                            logger.Error("Failed during SCardDisconnect- 0x" +
                                disconRtn.ToString("X") +" - " + WinSCard.WinScardErrorString(disconRtn));
                        }
                    }
                    hCardContext = IntPtr.Zero;
                }
            }
            return rtnCde;
        }

        /// <summary>
        /// Function to update the supplied SCardContext with the
        /// Smart Card specific details for the PC/SC part of this
        /// class using a prevoiusly established connection.
        /// </summary>
        /// <param name="hContext"></param>
        /// <returns></returns>
        public SCardFunctionReturnCodes UpdateSmartCardDetails(IntPtr hContext, IntPtr hSCardContext)
        {
            // Does the same ATR and attribute refresh as the connecting overload, but on a card
            // handle the caller already opened. It does not connect, yet its finally block still
            // disconnects that handle, so the handle is closed once this returns.
            SCardFunctionReturnCodes rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                // Both handles must be non-zero, although only hSCardContext is used for the
                // queries.
                if (hContext == IntPtr.Zero || hSCardContext == IntPtr.Zero)
                {
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS,
                        SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                //
                // Get the actual card in the reader.
                //
                rtnCde = UpdateATRAndSCardInfo(hSCardContext);
                // An ATR or card-identification failure aborts the refresh, so the attribute step
                // is not attempted.
                if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.UPDATEATRANDSCARDINFOFAILED,
                        rtnCde);
                }
                // Attribute failures are only warned about here, so the ATR and card info already
                // stored still stand. rtnCde keeps the failing code, and that code is what the
                // method returns.
                rtnCde = UpdateAttribs(hSCardContext);
                if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Warn(WinSCardAPIResources.UPDATEATTRIBSFAILED +". " +
                            WinSCard.WinScardErrorString(rtnCde) +".");
                    }
                }
            }
            catch (Exception ex)
            {
                String msg = String.Empty;
                // Same exact-type mapping as the other overload: an SCardException gives its own
                // code, and other exceptions give SCARD_F_UNKNOWN_ERROR unless a failure is
                // already held.
                if (ex.GetType() == typeof(SCardException))
                {
                    rtnCde = (ex as SCardException).returnCode;
                    msg = "Smart Card exception occurred: " + ex.Message;
                }
                else
                {
                    if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        rtnCde = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    msg = "Exception occurred: " + ex.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(msg);
                }
            }
            finally
            {
                SCardFunctionReturnCodes disconRtn = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                if (hSCardContext != IntPtr.Zero)
                {
                    // Disconnects the caller's handle with SCARD_LEAVE_CARD. Setting the parameter
                    // to zero below changes only this method's copy, not the variable the caller
                    // passed.
                    disconRtn = WinSCard.SCardDisconnect(hSCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                    if (disconRtn != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        if (logger != null)
                        {
                            logger.Error("Failed during SCardDisconnect- 0x" +
                                disconRtn.ToString("X") + " - " + WinSCard.WinScardErrorString(disconRtn));
                        }
                    }
                    hSCardContext = IntPtr.Zero;
                }
            }
            return rtnCde;
        }


        /// <summary>
        /// Fills the reader's type id, instance id buffer, buffer size and instance id text for
        /// _cardReaderName while holding _guard for the whole run. Returns SCARD_S_SUCCESS, the
        /// code of a failed lookup, or SCARD_E_INVALID_PARAMETER for a zero context.
        /// </summary>
        public SCardFunctionReturnCodes UpdateDeviceInfo(IntPtr hReaderContext)
        {
            lock (_guard)
            {
                SCardFunctionReturnCodes rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                try
                {
                    if (hReaderContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS,
                            SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }

                    // A zeroed 512-byte buffer and its size are set before the configuration
                    // check. When the lookups are skipped, DevInstID and DevInstIDSz therefore
                    // report this empty buffer and 512.
                    _devInstID = Enumerable.Repeat((byte)0x00, 512).ToArray();
                    _devInstIDSz = 512;
                    // When WinSCardConfig.DisableUpdateDeviceInfoChecks is true, neither lookup
                    // runs. _crdRdrTypeID keeps its earlier value, and the instance id text is
                    // made from a fixed prefix and the reader name.
                    if (WinSCardConfig.DisableUpdateDeviceInfoChecks == false)
                    {
                        rtnCde = WinSCard.SCardGetDeviceTypeId(hReaderContext,
                            _cardReaderName, out _crdRdrTypeID);
                        if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            // Cleared before throwing, so a failed lookup does not leave a type id
                            // from an earlier call in place.
                            _crdRdrTypeID = 0;
                            throw new SCardException(WinSCardAPIResources.SCARDGETDEVICETYPEIDFAILED,
                                rtnCde);
                        }
                        //
                        // The card reader may have been removed from the system,
                        // so if the failure is SCARD_E_READER_UNAVAILABLE handle
                        // this differently and use a special reader name.
                        //
                        rtnCde = WinSCard.SCardGetReaderDeviceInstanceId(hReaderContext,
                            _cardReaderName, _devInstID, ref _devInstIDSz);
                        // The success branch below uses the value left in _devInstIDSz, passed in
                        // by ref with the capacity of 512, as the length to decode.
                        if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            // Reader no longer available: the text id becomes the fixed prefix, a
                            // backslash and the reader name. For example, a reader named Reader 0
                            // gives PRD_SCRDR\Reader 0.
                            if (rtnCde == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                            {
                                _devInstID = null;
                                _devInstIDSz = 0;
                                _strDevInstID = "PRD_SCRDR\\" + _cardReaderName; // Special Reader Name.
                            }
                            else
                            {
                                // Actual device ID unsupported.
                                _strDevInstID = "UNSUPPORTED";
                                // Neither failure branch throws, so the method goes on and returns
                                // the lookup's failure code even though _strDevInstID has been
                                // given a value.
                                _devInstID = null;
                                _devInstIDSz = 0;
                            }
                        }
                        else
                        {
                            // Decodes one byte fewer than the reported length: a length of 20
                            // turns bytes 0 through 18 into text. A reported length of zero makes
                            // the count -1, which GetString rejects with an exception that the
                            // catch block maps to SCARD_F_UNKNOWN_ERROR.
                            _strDevInstID = Encoding.ASCII.GetString(_devInstID, 0, (int)_devInstIDSz - 1);
                        }
                    }
                    else
                    {
                        // Reached only when the checks are disabled; no PC/SC call is made on this
                        // path.
                        _strDevInstID = "JALRAVIK_RDU\\" + _cardReaderName;
                    }
                }
                catch (Exception ex)
                {
                    String msg = String.Empty;
                    // Any failure clears the type id, buffer and size but leaves _strDevInstID as
                    // it was, whether it was set earlier in this call or by a previous one.
                    _crdRdrTypeID = 0;
                    _devInstID = null;
                    _devInstIDSz = 0;
                    if (ex.GetType() == typeof(SCardException))
                    {
                        rtnCde = (ex as SCardException).returnCode;
                        msg = "Smart Card exception occurred: " + ex.Message;
                    }
                    else
                    {
                        if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            rtnCde = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        msg = "Exception occurred: " + ex.Message + ".";
                    }

                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(msg);
                    }

                }
                return rtnCde;
            }
        }

        /// <summary>
        /// Reads the ATR through an open card handle under _guard and stores the raw bytes, a hex
        /// text form and a decoded form. It then looks the ATR up to identify the card. The result
        /// is SCARD_S_SUCCESS also when the lookup simply has no entry for this ATR.
        /// </summary>
        public SCardFunctionReturnCodes UpdateATRAndSCardInfo(IntPtr hCardContext)
        {
            SCardFunctionReturnCodes rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            // Receives the identification result; it is copied into _scInfo only when the lookup
            // succeeds with a non-null value.
            ISCardInfo cardInfo = null;
            lock (_guard)
            {
                try
                {
                    // A zero handle is refused before anything is cleared, so the stored ATR
                    // fields keep their values in that case.
                    if (hCardContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS,
                            SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }
                    //
                    // Get the ATR from the requested hCardContext
                    //
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Debug(WinSCardAPIResources.UPDATINGCARDINFO);
                    }
                    // Cleared before the read. DecodedCardATR is set again only after a successful
                    // read, so a failed read leaves it null instead of describing an earlier card.
                    _rawCardATR = null;
                    _rawCardATRSz = 0;
                    _decodedCardATR = null;
                    rtnCde = WinSCard.GetAttribArray(hCardContext, SCardAtrributes.SCARD_ATTR_ATR_STRING,
                        out _rawCardATR, out _rawCardATRSz);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        // A failed ATR read ends the method before the text form, decoding and
                        // identification run.
                        throw new SCardException(WinSCardAPIResources.GETATTRIBARRAYFAILED, rtnCde);
                    }
                    // Built with the ByteArrayToHexString extension and a single-space argument
                    // from the bytes just read.
                    _ATRString = _rawCardATR.ByteArrayToHexString(" ");
                    WinSCard.DecodeATR(_rawCardATR, _rawCardATRSz, out _decodedCardATR);

                    // SCARD_W_NO_CARD_INFO_ENTRIES counts as an unknown card, not an error. Any
                    // other non-success code clears _scInfo and fails the update.
                    rtnCde = WinSCard.IdentifyCardType(_rawCardATR, _rawCardATRSz, out cardInfo);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS &&
                        rtnCde != SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES)
                    {
                        _scInfo = null;
                        throw new SCardException(WinSCardAPIResources.IDENTIFYCARDTYPEFAILED, rtnCde);
                    }
                    // Mapped to success, so callers see a completed update with CardInfo null.
                    if (rtnCde == SCardFunctionReturnCodes.SCARD_W_NO_CARD_INFO_ENTRIES)
                    {
                        rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                        _scInfo = null;
                    }
                    else
                    {
                        // A success that comes back with a null cardInfo leaves _scInfo at
                        // whatever it held before.
                        if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS && cardInfo != null)
                        {
                            _scInfo = cardInfo;
                        }
                    }
                    if (logger != null)
                    {
                        logger.Debug(WinSCardAPIResources.UPDATEDCARDINFO);
                    }

                }
                catch (Exception ex)
                {
                    String msg = String.Empty;
                    // Exact type check again: only an SCardException itself passes its own code
                    // through, and anything else becomes SCARD_F_UNKNOWN_ERROR unless a failure is
                    // already held.
                    if (ex.GetType() == typeof(SCardException))
                    {
                        rtnCde = (ex as SCardException).returnCode;
                        msg = "Smart Card exception occurred: " + ex.Message;
                    }
                    else
                    {
                        if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            rtnCde = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        msg = "Exception occurred: " + ex.Message + ".";
                    }

                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(msg);
                    }
                }
                return rtnCde;
            }
        }

        /// <summary>
        /// Reads the reader and protocol attributes from an open card handle under _guard, one call
        /// per field in a fixed order, and derives the split fields as it goes. The first required
        /// attribute that fails stops the run: fields read before it hold new values and the rest
        /// keep their old ones.
        /// </summary>
        public SCardFunctionReturnCodes UpdateAttribs(IntPtr hCardContext)
        {
            lock (_guard)
            {
                SCardFunctionReturnCodes rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                try
                {
                    if (hCardContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS,
                            SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }
                    // Every GetAttribDWORD here must return SCARD_S_SUCCESS. Only the three vendor
                    // strings near the end accept an unsupported answer.
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHANNEL_ID,
                        out _channelID);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // For a channel id of 0x00200001, masking with 0xFFFF0000 and shifting right
                    // 16 gives 0x20 (32). Masking with 0xFFFF below gives 1.
                    _dataChannel = (_channelID & 0xFFFF0000) >> 16;
                    _channelNumber = (_channelID & 0xFFFF);
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHARACTERISTICS,
                        out _mechCharacteristics);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_BWT,
                        out _blockWaitingTime);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CLK,
                        out _curClockRate);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CWT,
                        out _curCharWaitTime);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // CURRENT_D is stored as the bit rate conversion factor and CURRENT_F, further
                    // on, as the clock conversion factor.
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_D,
                            out _curBitRateConvFactor);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_EBC_ENCODING,
                            out _curEBCEnc);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_F,
                            out _curClockConvFactor);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSC,
                            out _curByteSzInfoCardSz);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSD,
                            out _curByteSzInfoDeviceSz);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_N,
                            out _curGuardTime);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_PROTOCOL_TYPE,
                            out _curProtocolType);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // The top 12 bits are kept unshifted as the RFU value, and the low bits hold
                    // the protocol flags: bit 0 sets T0 and bit 1 sets T1. For 0x80000003 this
                    // gives RFU 0x80000000 with both flags true; for 0x00000002 only T1 is true.
                    _currentRFU = (_curProtocolType & 0xfff00000);
                    _currentProtocolTypeT0 = (((_curProtocolType & 0x000fffff) & 0x00000001) == 0x00000001) ?
                        true : false;
                    _currentProtocolTypeT1 = (((_curProtocolType & 0x000fffff) & 0x00000002) == 0x00000002) ?
                        true : false;
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_W,
                            out _curWorkWaitTime);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_CLK,
                            out _defaultClockRate);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_DATA_RATE,
                            out _defaultDataRate);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // The friendly name is the one string attribute that must succeed. The next
                    // line strips null characters from its start and end.
                    rtnCde = WinSCard.GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_FRIENDLY_NAME_A,
                            out _crdRdrFriendlyName);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, rtnCde);
                    }
                    _crdRdrFriendlyName = _crdRdrFriendlyName.Trim('\0');
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_UNIT,
                            out _deviceUnitIndex);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // Interface status, presence and card type are single bytes read with
                    // GetAttribByte, and their failures report GETATTRIBBYTEFAILED instead of the
                    // DWORD message.
                    rtnCde = WinSCard.GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_INTERFACE_STATUS,
                            out _interfaceStatus);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_PRESENCE,
                            out _cardPresence);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, rtnCde);
                    }

                    rtnCde = WinSCard.GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_TYPE_PER_ATR,
                            out _cardType);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_CLK,
                            out _maxClockRate);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_DATA_RATE,
                            out _maxDataRate);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_IFSD,
                            out _maxByteSzInfoDeviceSz);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_POWER_MGMT_SUPPORT,
                            out _powerMngmntSupport);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_PROTOCOL_TYPES,
                            out _supportedProtocolTypes);
                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                    }
                    // Same split as for the current protocol type. A mask of 0x00000001 gives RFU
                    // 0 with T0 true and T1 false; 0x00000003 sets both flags.
                    _supportedRFU = (_supportedProtocolTypes & 0xfff00000);
                    _supportedProtocolTypeT0 = (((_supportedProtocolTypes & 0x000fffff) & 0x00000001) == 0x00000001) ?
                        true : false;
                    _supportedProtocolTypeT1 = (((_supportedProtocolTypes & 0x000fffff) & 0x00000002) == 0x00000002) ?
                        true : false;
                    rtnCde = WinSCard.GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_SERIAL_NO,
                            out _vendorIFDSerialNo);
                    // Only SCARD_E_REQUEST_NOT_SUPPORTED and success go on, and any other code
                    // throws. The nested switches keep the order serial number, IFD type, IFD
                    // version, vendor name, so one failure skips every read after it.
                    switch (rtnCde)
                    {
                        case SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED:
                        case SCardFunctionReturnCodes.SCARD_S_SUCCESS:
                            if (rtnCde == SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED)
                            {
                                rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                                // Set to a fixed string so the Trim below has a non-null value to
                                // work on.
                                _vendorIFDSerialNo = "00000000";
                            }
                            _vendorIFDSerialNo = _vendorIFDSerialNo.Trim('\0');
                            rtnCde = WinSCard.GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_TYPE,
                                    out _vendorIFDType);
                            switch (rtnCde)
                            {
                                case SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED:
                                case SCardFunctionReturnCodes.SCARD_S_SUCCESS:
                                    if (rtnCde == SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED)
                                    {
                                        rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                                        // Fixed text used when the reader does not support the IFD
                                        // type request; it goes through the same Trim as a real
                                        // value.
                                        _vendorIFDType = "Vendor IFD Type Unknown";
                                    }
                                    _vendorIFDType = _vendorIFDType.Trim('\0');
                                    // The IFD version, unlike the strings around it, has to
                                    // succeed, or the vendor name is never read.
                                    rtnCde = WinSCard.GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_VERSION,
                                            out _vendorIFDVersion);
                                    if (rtnCde != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                                    {
                                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, rtnCde);
                                    }
                                    // For a version of 0x01020304 this gives 1.2.772: the top byte
                                    // 1, the next byte 2, and the low 16 bits 0x0304 printed in
                                    // decimal.
                                    _vendorIFDVersionString = String.Format("{0}.{1}.{2}",
                                        (_vendorIFDVersion & 0xff000000) >> 24,
                                        (_vendorIFDVersion & 0x00ff0000) >> 16,
                                        (_vendorIFDVersion & 0x0000ffff));
                                    rtnCde = WinSCard.GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_NAME,
                                            out _vendorName);
                                    switch (rtnCde)
                                    {
                                        case SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED:
                                        case SCardFunctionReturnCodes.SCARD_S_SUCCESS:
                                            if (rtnCde == SCardFunctionReturnCodes.SCARD_E_REQUEST_NOT_SUPPORTED)
                                            {
                                                rtnCde = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                                                // Fixed text used when the reader does not support
                                                // the vendor name request; the Trim below then runs
                                                // on it.
                                                _vendorName = "Vendor Name Unknown";
                                            }
                                            _vendorName = _vendorName.Trim('\0');
                                            break;
                                        default:
                                            throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, rtnCde);
                                    }
                                    break;
                                default:
                                    throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, rtnCde);
                            }
                            break;
                        default:
                            throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, rtnCde);
                    }
                }
                catch (Exception ex)
                {
                    String msg = String.Empty;
                    // Exact type check: an SCardException passes its code through, while any other
                    // exception, such as a null string reaching Trim, becomes
                    // SCARD_F_UNKNOWN_ERROR unless rtnCde already holds a failure.
                    if (ex.GetType() == typeof(SCardException))
                    {
                        rtnCde = (ex as SCardException).returnCode;
                        msg = "Smart Card exception occurred: " + ex.Message;
                    }
                    else
                    {
                        if (rtnCde == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            rtnCde = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        msg = "Exception occurred: " + ex.Message + ".";
                    }

                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(msg);
                    }
                }
                // Returned while _guard is still held; the lock is released as control leaves the
                // lock block.
                return rtnCde;
            }
        }

        #endregion
    }
}
