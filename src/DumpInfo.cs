/*
 * Turns parsed smart-card data (an ATR, card registration info, reader attributes and compact TLV
 * objects from the historical bytes) into indented, human-readable text. Each Dump method builds
 * its text in a StringBuilder and then, according to the option flags, writes it to the console,
 * logs it through NLog, or appends it to the caller's container. Each Dump method catches every
 * exception and turns it into a return code. Each ...ToString wrapper runs its Dump method with
 * only the STRING flag and returns the container text. DumpSCardATR and DumpSCardReaderAttribs
 * build their output by concatenating these wrappers' results.
 */
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;

namespace BravaRa
{
    /// <summary>
    /// Holds no state except the shared error marker, so its methods can be called in any order and
    /// from any caller.
    /// </summary>
    public static class DumpInfo
    {
        /// <summary>
        /// Every ...ToString wrapper returns this marker whenever its Dump method reports anything
        /// other than SCARD_S_SUCCESS. DumpSCardATR and DumpSCardReaderAttribs append wrapper
        /// results directly, so the marker can also appear in the middle of a larger dump.
        /// </summary>
        private static string _errorString = "### ERROR ###";
        /// <summary>
        /// Renders a parsed ATR in interface-byte order: TS, T0, TA1/TB1/TC1, TD1, TA2/TB2/TC2,
        /// TD2, then levels 3 to 5, then the historical bytes and their category, TCK and any extra
        /// bytes. The container is written only when opts includes STRING and infoCont is not null.
        /// The return value is the only failure signal, because exceptions never leave the method.
        /// </summary>
        public static SCardFunctionReturnCodes DumpSCardATR(SCardATR ATR, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            // ret changes only inside the catch. Every normal exit, including the early return
            // when no logger is obtained, therefore reports success.
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                List<INTFVAL> intfs = null;
                // A null ATR is not passed on to the caller as an exception. The catch below turns
                // it into SCARD_E_INVALID_PARAMETER, and the wrapper then returns the error
                // marker.
                if (ATR == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);


                StringBuilder builder = new StringBuilder();
                // X02 formats the byte as two uppercase hex digits, so a TS of 0x3B prints as "TS
                // = 0x3B".
                builder.AppendFormat("TS    = 0x{0:X02}", ATR.TS);
                // Only the two conventions are labelled; for any other TS value the line is left
                // unterminated and the T0 text follows on the same line.
                if (ATR.TS == SCardATRConstants.TS_DIRECT) builder.AppendFormat(" - (Direct Convention)\n");
                else if (ATR.TS == SCardATRConstants.TS_INVERSE) builder.AppendFormat(" - (Inverse Convention)\n");
                // The number of historical bytes (K) is printed in decimal. Y1 is passed to
                // IntegerToBinaryString with a width argument of 4, so it appears as a binary
                // nibble after the "b".
                builder.AppendFormat("T0    = 0x{0:X02} - Y(1): b{1} K: {2} (historical bytes)\n", ATR.T0, ConversionUtilities.IntegerToBinaryString(ATR.Y1, 4), ATR.historicalByteSz);

                intfs = null;
                //TA1
                if (ATR.TAiVec != null)
                {
                    // List.FindAll returns a new list holding every entry whose detailStr equals
                    // "TA1" exactly, using case-sensitive ordinal comparison. When nothing
                    // matches, the list is empty and the loop below appends nothing.
                    intfs = ATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TA1") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            // Each TA1 entry takes four lines, and the continuation lines are
                            // indented under the value. Both bit rates go through Math.Round
                            // before formatting, while Fi, Di, cycles/ETU and FMax are printed as
                            // stored on the entry.
                            builder.AppendFormat("TA(1) = 0x{0:X02} - Fi = {1}, Di = {2}\n             - {3} cycles/ETU\n             - {4} bits/s at 4.00 MHz\n             - {5} bits/s for fMax = {6} MHz\n", val.value, val.Fi, val.Di, val.cyclesETU, Math.Round(val.FourMHzBits), Math.Round(val.FMaxMHzBits), val.FMax);
                        }
                    }
                }


                intfs = null;
                //TB1
                if (ATR.TBiVec != null)
                {
                    // TB1 is selected by its detailStr label, in the same way as TA1, rather than
                    // by protocol level.
                    intfs = ATR.TBiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TB1") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TB(1) = 0x{0:X02}", val.value);
                            // A VPPVolts of zero is the only case reported as an unconnected VPP.
                            // Any other voltage prints both the voltage and the current on the
                            // same line.
                            if (val.VPPVolts == 0)
                            {
                                builder.Append(" - VPP is not electrically connected\n");
                            }
                            else
                            {
                                builder.AppendFormat(" - Programming Param P: {0} Volts, I: {1} milliamperes\n", val.VPPVolts, val.VPPMilamps);
                            }
                        }
                    }
                }

                intfs = null;
                //TC1
                if (ATR.TCiVec != null)
                {
                    intfs = ATR.TCiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TC1") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            // The TC1 byte is printed twice, first in hex and then in decimal. For
                            // example, 0x05 gives "TC(1) = 0x05 - Extra guard time: 5", and only
                            // 0xFF also gets the special-values note.
                            builder.AppendFormat("TC(1) = 0x{0:X02}", val.value);
                            builder.AppendFormat(" - Extra guard time: {0}", val.value);
                            if (val.value == 0xFF)
                            {
                                builder.AppendFormat(" (special values)");
                            }
                            builder.Append("\n");
                        }
                    }
                }

                // TD1 comes from the generic helper, which selects entries by protocolNo. If the
                // helper fails, the error marker is inserted here and the rest of the dump
                // continues.
                builder.Append(DumpInfo.TDnDumpToString(ATR, 1));

                intfs = null;
                if (ATR.TAiVec != null)
                {
                    // TA2 is found by its detailStr label. Its specific-mode protocol number and
                    // two mode flags are printed on one line.
                    intfs = ATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TA2") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TA(2) = 0x{0:X02}", val.value);
                            builder.AppendFormat(" - Protocol to be used in spec mode: T= {0}", val.specProto);
                            // Bit 8 (protoChange) and bit 5 (protoDef) are each described by
                            // their own PROTOMODE entry.
                            if ((val.protoChange & 8) == 8)
                            {
                                builder.AppendFormat(" - {0}", PROTOMODEString.TableSet[PROTOMODE.ProtocolChange]);
                            }
                            else
                            {
                                builder.AppendFormat(" - {0}", PROTOMODEString.TableNotSet[PROTOMODE.ProtocolChange]);
                            }
                            if ((val.protoDef & 1) == 1)
                                builder.AppendFormat(" - {0}", PROTOMODEString.TableSet[PROTOMODE.ImplicitlyDefine]);
                            else
                                builder.AppendFormat(" - {0}", PROTOMODEString.TableNotSet[PROTOMODE.ImplicitlyDefine]);
                            builder.Append("\n");
                        }
                    }
                }

                if (ATR.TBiVec != null)
                {
                    intfs = null;
                    // TB2 is also selected by label. Its value is printed as hex and then as the
                    // decimal PI2 parameter.
                    intfs = ATR.TBiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TB2") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TB(2) = 0x{0:X02}", val.value);
                            builder.Append(" - Programming param PI2 (PI1 should be ignored): ");
                            builder.AppendFormat("{0}", val.value);
                            // Only values strictly between 0x31 and 0xFB, that is 0x32 through
                            // 0xFA, get the dV suffix. For example, 0x50 prints "80 (dV)", while
                            // 0x31 and 0xFB both print "is RFU".
                            if (val.value > 0x31 && val.value < 0xFB)
                                builder.Append(" (dV)");
                            else
                                builder.Append(" is RFU");
                            builder.Append("\n");
                        }
                    }
                }

                intfs = null;
                //TC2
                if (ATR.TCiVec != null)
                {
                    intfs = ATR.TCiVec.FindAll((val) =>
                    {
                        if (val.detailStr == "TC2") return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TC(2) = 0x{0:X02}", val.value);
                            // Nothing is calculated here: the decimal TC2 value is only placed
                            // into the text of the formula. For example, 0x0A prints "960 x 10 x
                            // (Fi/F)".
                            builder.AppendFormat(" - Work waiting time: 960 x {0} x (Fi/F)\n", val.value);
                        }
                    }
                }

                // TD2 closes the second level, so the level-3 bytes printed by the loop below
                // follow it.
                builder.Append(DumpInfo.TDnDumpToString(ATR, 2));

                // Levels 3 to 5 go through the generic helpers, which match entries by protocolNo
                // instead of detailStr. Within each level the order is TA, TB, TC, TD, and entries
                // above level 5 are never printed.
                for (int Tn = 3; Tn <= 5; Tn++)
                {
                    builder.Append(DumpInfo.TAnDumpToString(ATR, Tn));
                    builder.Append(DumpInfo.TBnDumpToString(ATR, Tn));
                    builder.Append(DumpInfo.TCnDumpToString(ATR, Tn));
                    builder.Append(DumpInfo.TDnDumpToString(ATR, Tn));
                }

                // Historical bytes are printed eight per row, each row starting with a newline and
                // an indent, and a newline follows the last byte. For example, 10 bytes give a
                // header, a row of 8 and a row of 2. With a size of zero, no header or rows are
                // written.
                for (int x = 0; x < ATR.historicalByteSz; x++)
                {
                    if (x == 0) builder.AppendFormat("Historical Bytes({0}):", ATR.historicalByteSz);
                    if (x % 8 == 0) builder.Append("\n       ");
                    builder.AppendFormat(" 0x{0:X02}", ATR.historicalBytes[x]);
                    if (x + 1 >= ATR.historicalByteSz) builder.Append("\n");
                }

                // The category byte picks how the rest of the historical data is shown. 0x00 and
                // 0x80 list compact TLV objects, 0x10 shows a DIR reference, 0x81 to 0x8F are
                // reserved, and anything else is treated as proprietary.
                if (ATR.historicalBytesContent != null)
                {
                    builder.AppendFormat("Category indicator byte:\n        0x{0:X02} - ", ATR.historicalBytesContent.category);
                    if (ATR.historicalBytesContent.category == 0 || ATR.historicalBytesContent.category == 0x80)
                    {
                        builder.Append("(compact TLV data object)\n");
                        if (ATR.historicalBytesContent.TLVEntries != null)
                        {
                            for (int x = 0; x < ATR.historicalBytesContent.TLVEntries.Count; x++)
                            {
                                // Each TLV entry is rendered through DumpTlvObjectToString, so a
                                // single failing entry inserts the error marker and the remaining
                                // entries are still listed.
                                builder.Append(DumpInfo.DumpTlvObjectToString(ATR.historicalBytesContent.TLVEntries[x]));
                            }
                        }
                    }
                    else if (ATR.historicalBytesContent.category == 0x10)
                    {
                        builder.Append("(next byte is the DIR data reference)\n");
                        builder.AppendFormat("         DIR data reference: {0}\n", ATR.historicalBytesContent.dataRef);

                    }
                    else if (ATR.historicalBytesContent.category >= 0x81 && ATR.historicalBytesContent.category <= 0x8F)
                    {
                        builder.Append("(Reserved for future use)\n");
                    }
                    else
                    {
                        // This branch catches every remaining category, for example 0x05 or 0x90.
                        // It prints the proprietaryFormat value as stored, without interpreting
                        // it.
                        builder.AppendFormat("(proprietary format) {0}\n", ATR.historicalBytesContent.proprietaryFormat);
                    }
                }

                // TCK is shown only when the mask records that the ATR contained one. The received
                // byte is then compared with calculatedChecksum, which this method does not
                // compute.
                if ((ATR.mask & SCardATRMask.TCK) == SCardATRMask.TCK)
                {
                    builder.AppendFormat("TCK   = 0x{0:X02} - ", ATR.TCK);
                    if (ATR.TCK == ATR.calculatedChecksum)
                    {
                        builder.Append("correct checksum\n");
                    }
                    else
                    {
                        builder.AppendFormat("WRONG CHECKSUM expected 0x{0:X02}\n", ATR.calculatedChecksum);
                    }
                }
                if ((ATR.mask & SCardATRMask.EXTRA) == SCardATRMask.EXTRA)
                {
                    builder.Append("Extra Bytes -\n");
                    // ATR.extra is a string, so it is first turned into bytes with ASCII encoding,
                    // where any character above U+007F becomes a '?' byte. The dump length is
                    // taken from extraSz, not from the string's length.
                    builder.Append(Utilities.DumpHexWithAscii(Encoding.ASCII.GetBytes(ATR.extra), ATR.extraSz, "              "));
                }

                // The three sinks are independent flag tests, so any combination is allowed. With
                // none of them set, the text is built and then discarded, and success is still
                // returned.
                if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                {
                    Console.WriteLine(builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                {
                    // If no logger is obtained, the method returns success at once, so a STRING
                    // request in the same call is not filled. This method logs at Info level.
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger == null) return ret;
                    logger.Info("\n" + builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                {
                    // The text is appended with +=, so a container reused across calls collects
                    // the output of each of them.
                    infoCont.dumpString += builder.ToString();
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                // The exact type comparison means a class derived from SCardException goes to the
                // generic branch and is reported as SCARD_F_UNKNOWN_ERROR, not with its own return
                // code.
                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    // ret is still success whenever this point is reached, so every
                    // non-SCardException failure maps to SCARD_F_UNKNOWN_ERROR.
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                // The message is logged at Error level when a logger is available; otherwise the
                // failure shows only in the return code.
                logger?.Error(message);
            }

            return ret;
        }
        /// <summary>
        /// Gives only STRING, so nothing goes to the console or the log. Any failure returns the
        /// error marker rather than partial text, because the container is filled only after the
        /// text is complete.
        /// </summary>
        public static string DumpSCardATRToString(SCardATR ATR)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();

            if (DumpSCardATR(ATR, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Lays out the registered card information in sections: identity, card interfaces,
        /// manufacturer and series, applet definitions, serial range, custom data, provider type
        /// and associations. Output routing and error mapping follow the same pattern as
        /// DumpSCardATR.
        /// </summary>
        public static SCardFunctionReturnCodes DumpSCardInfo(SmartCardInfo.ISCardInfo scInfo, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                if (scInfo == null)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat($"[Smart Card Information]\n");
                builder.AppendFormat($"Category:                {scInfo.Category}\n");
                builder.Append($"Unique ID:               {scInfo.UniqueId}\n");
                builder.AppendFormat($"Card Interfaces:\n");
                builder.AppendFormat($"    Available Card Interfaces:\n");
                // Interfaces are labelled from 1, and each shows its ATR string and details as
                // stored. A null CardInterfaces or Interfaces list throws and is reported as
                // SCARD_F_UNKNOWN_ERROR.
                for (int i = 0; i < scInfo.CardInterfaces.Interfaces.Count; i++)
                {
                    builder.AppendFormat($"        Card Interface [{i + 1}]:\n");
                    builder.AppendFormat($"            ATR:     {scInfo.CardInterfaces.Interfaces[i].ATRString}\n");
                    builder.AppendFormat($"            Details: {scInfo.CardInterfaces.Interfaces[i].InterfaceDetails}\n");
                }
                builder.AppendFormat($"Manufacturer:            {scInfo.Manufacturer}\n");
                builder.AppendFormat($"Card Series:             {scInfo.CardSeriesString}\n");
                builder.AppendFormat($"Card Series Description: {scInfo.CardSeriesDescription}\n");
                builder.AppendFormat($"Card Features:\n");
                builder.AppendFormat($"    Applets:\n");
                // The available definitions are listed only when there are more than one; with
                // exactly one, only the active definition below appears. Definitions are numbered
                // from 1 and applets from 0.
                if (scInfo.CardFeatures.AvailableAppletDefinitions.Count > 1)
                {
                    builder.AppendFormat($"    Available Applet Definitions:\n");
                    for (int i = 0; i < scInfo.CardFeatures.AvailableAppletDefinitions.Count; i++)
                    {
                        builder.AppendFormat($"        Applet Definition [{i + 1}]\n");
                        for (int x = 0; x < scInfo.CardFeatures.AvailableAppletDefinitions[i].Applets.Count; x++)
                        {
                            SmartCardInfo.IAppletInfo applet = scInfo.CardFeatures.AvailableAppletDefinitions[i].Applets[x];
                            builder.AppendFormat($"                Applet({x})\n");
                            builder.AppendFormat($"                ID:              {applet.ID}\n");
                            builder.AppendFormat($"                Name:            {applet.Name}\n");
                            builder.AppendFormat($"                Max Containers:  {applet.MaxKeyContainers}\n");
                            // SupportedKeySizes is turned into text by
                            // Utilities.enumerationToString for the SmartCardInfo.KeySizes enum.
                            builder.AppendFormat($"                Key Sizes:       {Utilities.enumerationToString<SmartCardInfo.KeySizes>(applet.SupportedKeySizes)}\n");
                        }
                    }
                }
                builder.AppendFormat($"    Active Applet Definitions:\n");
                // ActiveAppletDefinition is read without a null check. If it is null, the
                // resulting exception is reported as SCARD_F_UNKNOWN_ERROR and no text is
                // produced.
                for (int x = 0; x < scInfo.CardFeatures.ActiveAppletDefinition.Applets.Count; x++)
                {
                    SmartCardInfo.IAppletInfo applet = scInfo.CardFeatures.ActiveAppletDefinition.Applets[x];
                    builder.AppendFormat($"        Applet({x})\n");
                    builder.AppendFormat($"        ID:              {applet.ID}\n");
                    builder.AppendFormat($"        Name:            {applet.Name}\n");
                    builder.AppendFormat($"        Max Containers:  {applet.MaxKeyContainers}\n");
                    builder.AppendFormat($"        Key Sizes:       {Utilities.enumerationToString<SmartCardInfo.KeySizes>(applet.SupportedKeySizes)}\n");
                }
                // The serial start and end are printed on separate lines, aligned under the value
                // column.
                if (scInfo.HasSerialRange)
                {
                    builder.AppendFormat($"Serial Range:\n");
                    builder.AppendFormat($"                         {scInfo.SerialStart}\n");
                    builder.AppendFormat($"                         {scInfo.SerialEnd}\n");
                }
                if (scInfo.HasCustomInformation)
                {
                    builder.AppendFormat($"Custom Information present:\n");
                    // Only an object whose runtime type is exactly string is printed as text; any
                    // other object is shown by its type's full name. If CustomInformation is null
                    // while HasCustomInformation is true, GetType throws and the whole dump fails.
                    if (scInfo.CustomInformation.GetType() == typeof(string))
                    {
                        builder.Append($"    {(string)scInfo.CustomInformation}\n");
                    }
                    else
                    {
                        builder.AppendFormat($"    Object instance of type '{scInfo.CustomInformation.GetType().FullName}' present.\n");
                    }
                }
                builder.AppendFormat($"Preferred Provider Type: {scInfo.PreferredProviderType}\n");
                // Each association is shown as its ID followed by its provider type in
                // parentheses. A null Associations section is simply left out.
                if (scInfo.Associations != null)
                {
                    builder.AppendFormat($"Associations:\n");
                    foreach (SmartCardInfo.DllAssociation association in scInfo.Associations)
                    {
                        builder.Append($"                         {association.AssociationID} ({association.ProviderType})\n");
                    }
                }
                if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                {
                    Console.WriteLine(builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger == null) return ret;
                    // This method logs the dump at Error level, and, as in DumpSCardATR, a missing
                    // logger returns before the STRING step.
                    logger.Error("\n" + builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                {
                    infoCont.dumpString += builder.ToString();
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }
            return ret;
        }
        /// <summary>
        /// Wrapper with STRING only, used by DumpSCardReaderAttribs when the SCARDINFO flag is set.
        /// </summary>
        public static string DumpSCardInfoToString(SmartCardInfo.ISCardInfo scInfo)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (DumpSCardInfo(scInfo, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Prints reader attributes line by line, optionally adding the decoded ATR (DECODEATR
        /// flag) and the card information (SCARDINFO flag) through their string wrappers. Table
        /// lookups that may fail are wrapped in their own try blocks, so an unknown code prints
        /// "Unknown" rather than ending the whole dump.
        /// </summary>
        public static SCardFunctionReturnCodes DumpSCardReaderAttribs(SCardReaderAttribs attribs, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (attribs == null)
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();

                builder.AppendFormat("Vendor Name:          {0}\n", attribs.VendorName);
                builder.AppendFormat("Vendor IFD type:      {0}\n", attribs.VendorIFDType);
                builder.AppendFormat("Vendor IFD Serial No: {0}\n", attribs.VendorIFDSerialNo);
                builder.AppendFormat("Vendor Version:       {0}\n", attribs.VendorIFDVersionString);
                builder.AppendFormat("Vendor Instance ID:   {0}\n", attribs.DeviceUnitIndex);

                // The data-channel codes are matched as exact values, and 0xF0 to 0xFF is the
                // vendor range. A code that matches none of them writes nothing after "Channel
                // ID:", so the Interface Status text continues on that same line.
                if (attribs.ChannelID > 0)
                {
                    builder.Append("Channel ID:");
                    if (attribs.DataChannel == 0x00000001)
                    {
                        builder.AppendFormat("           Serial I/O - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel == 0x00000002)
                    {
                        builder.AppendFormat("           Parallel - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel == 0x00000004)
                    {
                        builder.AppendFormat("           PS/2 - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel == 0x00000008)
                    {
                        builder.AppendFormat("           SCSI - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel == 0x00000010)
                    {
                        builder.AppendFormat("           IDE - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel == 0x00000020)
                    {
                        builder.AppendFormat("           USB - Port No: {0}\n", attribs.ChannelNumber);
                    }
                    else if (attribs.DataChannel >= 0x000000F0 && attribs.DataChannel <= 0x000000FF)
                    {
                        builder.AppendFormat("           Vendor Defined Interface - Port No: {0}\n", attribs.ChannelNumber);
                    }

                }
                else builder.Append($"Channel ID:           Unknown\n");
                // Any positive InterfaceStatus counts as Active; zero counts as Inactive.
                builder.AppendFormat("Interface Status:     {0}\n", attribs.InterfaceStatus > 0 ? "Active" : "Inactive");
                // The "(n) - " prefix is written before the lookup. If the cast or table lookup
                // throws, the catch adds "Unknown" to the end of the same line, so the raw value
                // still appears.
                builder.AppendFormat("Card Presence:        ({0}) - ", attribs.CardPresence);
                try
                {
                    builder.AppendFormat("{0}\n", SCardPresenceString.table[(SCardPresence)attribs.CardPresence]);
                }
                catch (Exception)
                {
                    builder.Append($"Unknown\n");
                }
                // The card type follows the same pattern, with the raw number first and then the
                // table text, or "Unknown" if the lookup fails.
                builder.AppendFormat("Card Type:            ({0}) - ", attribs.CardType);
                try
                {
                    builder.AppendFormat("{0}\n", SCardTypeString.table[(SCardType)attribs.CardType]);
                }
                catch (Exception)
                {
                    builder.Append($"Unknown\n");
                }
                try
                {
                    if (attribs.MechCharacteristics >= 0)
                    {
                        uint mechanical = attribs.MechCharacteristics;
                        builder.AppendFormat("Mechanical:           \n", SCardMechanismString.table[(SCardMechanism)attribs.MechCharacteristics]);
                        // The no-special-characteristics label is printed only when no
                        // mechanism bit is set.
                        if (mechanical == (uint)SCardMechanism.SCARD_M_NOSPECCHAR)
                            builder.AppendFormat("                      {0}\n", SCardMechanismString.table[SCardMechanism.SCARD_M_NOSPECCHAR]);
                        // Each mechanism flag is tested separately, so a value with both capture
                        // and eject set prints one line for each.
                        if ((mechanical & ((uint)SCardMechanism.SCARD_M_CARDCAPTURE)) == (uint)SCardMechanism.SCARD_M_CARDCAPTURE)
                            builder.AppendFormat("                      {0}\n", SCardMechanismString.table[SCardMechanism.SCARD_M_CARDCAPTURE]);
                        if ((mechanical & ((uint)SCardMechanism.SCARD_M_CARDEJECT)) == (uint)SCardMechanism.SCARD_M_CARDEJECT)
                            builder.AppendFormat("                      {0}\n", SCardMechanismString.table[SCardMechanism.SCARD_M_CARDEJECT]);
                        if ((mechanical & ((uint)SCardMechanism.SCARD_M_CARDSWALLOW)) == (uint)SCardMechanism.SCARD_M_CARDSWALLOW)
                            builder.AppendFormat("                      {0}\n", SCardMechanismString.table[SCardMechanism.SCARD_M_CARDSWALLOW]);
                    }
                    else builder.AppendFormat("Mechanical:           Unknown\n");
                }
                catch (Exception)
                {
                    builder.AppendFormat("Mechanical:           Unknown\n");
                }

                // The supported protocols are given as the RFU value as stored, followed by
                // separate True/False lines for T0 and T1.
                builder.Append("Supported Protocol Type:\n");
                builder.AppendFormat("                      RFU: {0}\n", attribs.SupportedRFU);
                builder.AppendFormat("                      T0 : {0}\n", attribs.SupportedProtocolTypeT0 ? "True" : "False");
                builder.AppendFormat("                      T1 : {0}\n", attribs.SupportedProtocolTypeT1 ? "True" : "False");

                // Any positive PowerMngmntSupport prints True. The numeric values after it are
                // printed as stored, with the units named in the text.
                builder.AppendFormat("Power Management Support: {0}\n", attribs.PowerMngmntSupport > 0 ? "True" : "False");
                builder.AppendFormat("Max Clock Rate: {0} khz\n", attribs.MaxClockRate);
                builder.AppendFormat("Max Data Rate: {0} bps\n", attribs.MaxDataRate);
                builder.AppendFormat("Max Device Info File Size: {0}\n", attribs.MaxByteSzInfoDeviceSz);
                builder.AppendFormat("Current Block Waiting Time: {0}\n", attribs.BlockWaitingTime);
                builder.AppendFormat("Current clock rate: {0} kHz\n", attribs.CurClockRate);
                builder.AppendFormat("Current char waiting time: {0}\n", attribs.CurCharWaitTime);
                builder.AppendFormat("Current Bit Rate Conversion Factor: {0}\n", attribs.CurBitRateConvFactor);
                try
                {
                    // The table lookup runs as an argument before AppendFormat writes anything. A
                    // failed lookup therefore leaves no partial text, and the catch writes the
                    // whole line with "Unknown".
                    builder.AppendFormat("Current EBC Encoding: {0}\n", SCardEBCString.table[(SCardEBC)attribs.CurEBCEnc]);
                }
                catch (Exception)
                {
                    builder.Append($"Current EBC Encoding: Unknown\n");
                }
                builder.AppendFormat("Current Clock Conversion: {0}\n", attribs.CurClockConvFactor);
                builder.AppendFormat("Current Card Info Field Size: {0}\n", attribs.CurByteSzInfoCardSz);
                builder.AppendFormat("Current Device Info Field Size: {0}\n", attribs.CurByteSzInfoDeviceSz);
                builder.AppendFormat("Current Guard Time: {0}\n", attribs.CurGuardTime);
                builder.Append("Current Protocol Type:\n");
                builder.AppendFormat("                      RFU: {0}\n", attribs.CurrentRFU);
                builder.AppendFormat("                      T0 : {0}\n", attribs.CurrentProtocolTypeT0 ? "True" : "False");
                builder.AppendFormat("                      T1 : {0}\n", attribs.CurrentProtocolTypeT1 ? "True" : "False");

                builder.AppendFormat("Current Work Wait Time: {0}\n", attribs.CurWorkWaitTime);
                builder.AppendFormat("Default Clock rate: {0} khz\n", attribs.DefaultClockRate);
                builder.AppendFormat("Default Data rate: {0} bps\n", attribs.DefaultDataRate);
                // The raw ATR is dumped only when its recorded size is positive. The size is cast
                // to int to serve as the dump length.
                if (attribs.RawCardATRSz > 0)
                {
                    string rawString = null;
                    builder.AppendFormat("RAW ATR (Size {0}): ", attribs.RawCardATRSz);
                    rawString = Utilities.DumpHex(attribs.RawCardATR, (int)attribs.RawCardATRSz, "                      ");
                    builder.AppendFormat("{0}\n", rawString);
                    // The decoding comes from DecodedCardATR through DumpSCardATRToString. If
                    // DecodedCardATR is null, that call reports an invalid parameter and the error
                    // marker appears under the [Decoded ATR] heading.
                    if (opts.HasFlag(DumpWinSCardDetailsOptions.DECODEATR))
                    {
                        builder.Append("[Decoded ATR]\n");
                        builder.Append(DumpInfo.DumpSCardATRToString(attribs.DecodedCardATR));
                    }
                }
                else builder.Append("RAW ATR (Size 0): Currently Unavailable");
                if (opts.HasFlag(DumpWinSCardDetailsOptions.SCARDINFO))
                {
                    if (attribs.CardInfo != null)
                    {
                        // The card information is added only when SCARDINFO is requested.
                        // Otherwise the section is left out entirely, even if CardInfo is set.
                        builder.Append(DumpInfo.DumpSCardInfoToString(attribs.CardInfo));
                    }
                    else
                    {
                        builder.Append("[Smart Card Information]\n");
                        builder.Append("No Additional Smart Card Information registered\n");
                    }
                }
                // HasFlag is equivalent here to the mask tests used in the other methods. The
                // console, log and string sinks behave the same way.
                if (opts.HasFlag(DumpWinSCardDetailsOptions.CONSOLE))
                {
                    Console.WriteLine(builder);
                }
                if (opts.HasFlag(DumpWinSCardDetailsOptions.LOGFILE))
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger == null) return ret;
                    // This method logs at Info level. A missing logger returns success before the
                    // STRING step.
                    logger.Info("\n" + builder);
                }
                if (opts.HasFlag(DumpWinSCardDetailsOptions.STRING) && infoCont != null)
                {
                    infoCont.dumpString += builder.ToString();
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }

            return ret;
        }
        /// <summary>
        /// Produces the reader dump as a string. Only the content flags from details, such as
        /// DECODEATR and SCARDINFO, are passed on.
        /// </summary>
        public static string DumpSCardReaderAttribsToString(SCardReaderAttribs attribs, DumpWinSCardDetailsOptions details = DumpWinSCardDetailsOptions.NONE)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            // The output flags are cleared so that the call writes only to the string. For
            // example, details of CONSOLE|DECODEATR becomes DECODEATR, and the call then receives
            // STRING|DECODEATR.
            details &= (~(DumpWinSCardDetailsOptions.CONSOLE | DumpWinSCardDetailsOptions.LOGFILE | DumpWinSCardDetailsOptions.STRING));
            if (DumpSCardReaderAttribs(attribs, DumpWinSCardDetailsOptions.STRING | details, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Prints every TA entry whose protocolNo equals index, one line each, using the entry's
        /// TAi text. If TAiVec is null, nothing is built or routed and success is returned, so the
        /// wrapper returns the new container's dumpString unchanged.
        /// </summary>
        public static SCardFunctionReturnCodes TAnDump(SCardATR ATR, int index, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                List<INTFVAL> intfs = null;
                if (ATR == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();
                if (ATR.TAiVec != null)
                {
                    // The entries are selected by the index parameter captured in the lambda, so
                    // the same helper serves any level.
                    intfs = ATR.TAiVec.FindAll((val) =>
                    {
                        if (val.protocolNo == index) return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            // For example, index 3 with value 0x45 gives "TA(3) = 0x45 - "
                            // followed by the entry's TAi text.
                            builder.AppendFormat("TA({0}) = 0x{1:X02} - {2}\n", index, val.value, val.TAi);
                        }
                    }
                    if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                    {
                        Console.WriteLine(builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        if (logger == null) return ret;
                        // The per-byte helpers log at Error level. As elsewhere, a missing logger
                        // returns before the STRING step.
                        logger.Error("\n" + builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += builder.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }

            return ret;
        }
        public static string TAnDumpToString(SCardATR ATR, int index)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (DumpInfo.TAnDump(ATR, index, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Prints every TB entry at the given level. The meaning depends on the protocol type T
        /// recorded on the entry.
        /// </summary>
        public static SCardFunctionReturnCodes TBnDump(SCardATR ATR, int index, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                List<INTFVAL> intfs = null;
                if (ATR == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();
                if (ATR.TBiVec != null)
                {
                    intfs = ATR.TBiVec.FindAll((val) =>
                    {
                        if (val.protocolNo == index) return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TB({0}) = 0x{1:X02}", index, val.value);
                            // T=1 entries show the block and character waiting integers on two
                            // lines. T=15 entries from level 3 upward are decoded as a single
                            // value. For any other T only the "TB(n) = 0x.." prefix is written,
                            // with no newline, so the next output continues on that line.
                            if (val.T == 1)
                            {
                                builder.AppendFormat(" - Block Waiting Integer: {0}\n             - Character Waiting Integer: {1}\n", val.BWI, val.CWI);
                            }
                            else if (index > 2 && val.T == 15)
                            {
                                // The whole byte is compared with each known TXNVALTIDefs value,
                                // not bit by bit. A byte that matches none of them is labelled
                                // RFU.
                                if (val.value == (byte)TXNVALTIDefs.NOADDGBL)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.NOADDGBL]);
                                }
                                else if (val.value == (byte)TXNVALTIDefs.SECCHAN)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.SECCHAN]);
                                }
                                else if (val.value == (byte)TXNVALTIDefs.SECAPDU)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.SECAPDU]);
                                }
                                else if (val.value == (byte)TXNVALTIDefs.LOWIMP)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.LOWIMP]);
                                }
                                else if (val.value == (byte)TXNVALTIDefs.UICCCLF)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.UICCCLF]);
                                }
                                else if (val.value == (byte)TXNVALTIDefs.INTCHIP)
                                {
                                    builder.AppendFormat(" - {0}", TXNVALTIDefsString.table[TXNVALTIDefs.INTCHIP]);
                                }
                                else
                                {
                                    builder.Append(" - RFU");
                                }
                                builder.Append("\n");
                            }
                        }
                    }
                    if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                    {
                        Console.WriteLine(builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        if (logger == null) return ret;
                        logger.Error("\n" + builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += builder.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }

            return ret;
        }
        public static string TBnDumpToString(SCardATR ATR, int index)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (DumpInfo.TBnDump(ATR, index, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Prints every TC entry at the given level. Only T=1 entries get a decoded meaning; for
        /// other T values the prefix is left without a newline.
        /// </summary>
        public static SCardFunctionReturnCodes TCnDump(SCardATR ATR, int index, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                List<INTFVAL> intfs = null;
                if (ATR == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();
                if (ATR.TCiVec != null)
                {
                    intfs = ATR.TCiVec.FindAll((val) =>
                    {
                        if (val.protocolNo == index) return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            builder.AppendFormat("TC({0}) = 0x{1:X02}", index, val.value);
                            if (val.T == 1)
                            {
                                builder.Append(" - Error detection code: ");
                                // The error detection code depends on the whole byte: 1 means CRC,
                                // 0 means LRC, and every other value prints RFU.
                                if (val.value == 1)
                                    builder.Append("CRC");
                                else if (val.value == 0)
                                    builder.Append("LRC");
                                else
                                    builder.Append("RFU");
                                builder.Append("\n");
                            }
                        }
                    }
                    if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                    {
                        Console.WriteLine(builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        // Unlike the other helpers, there is no early return when the logger is
                        // null, so the STRING step below still runs.
                        logger?.Error("\n" + builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += builder.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }

            return ret;
        }
        public static string TCnDumpToString(SCardATR ATR, int index)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (TCnDump(ATR, index, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Prints every TD entry at the given level, showing the nibble that says which interface
        /// bytes come next and the protocol type T.
        /// </summary>
        public static SCardFunctionReturnCodes TDnDump(SCardATR ATR, int index, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                if (ATR == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();
                List<INTFVAL> intfs = null;
                if (ATR.TDiVec != null)
                {
                    intfs = ATR.TDiVec.FindAll((val) =>
                    {
                        if (val.protocolNo == index) return true;
                        return false;
                    });
                    if (intfs != null)
                    {
                        foreach (INTFVAL val in intfs)
                        {
                            // Y is passed to IntegerToBinaryString with a width argument of 4, and
                            // T is printed in decimal. For example, index 1 with value 0x81, Y 8
                            // and T 1 gives "TD(1) = 0x81 - Y(i+1)=b" followed by the binary form
                            // and ",Protocol T=1".
                            builder.AppendFormat("TD({0}) = 0x{1:X02} - Y(i+1)=b{2},Protocol T={3}\n", index, val.value, ConversionUtilities.IntegerToBinaryString(val.Y, 4), val.T);
                        }
                    }
                    if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                    {
                        Console.WriteLine(builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        if (logger == null) return ret;
                        logger.Error("\n" + builder);
                    }
                    if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += builder.ToString();
                    }

                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }

            return ret;
        }
        public static string TDnDumpToString(SCardATR ATR, int index)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (TDnDump(ATR, index, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
        /// <summary>
        /// Describes one compact TLV entry from the historical bytes. The tag and length always
        /// appear, and country code, issuer number and card service data also get a decoded value.
        /// For any other tag only the header is written, with no newline.
        /// </summary>
        public static SCardFunctionReturnCodes DumpTlvObject(TLVENTRY ent, DumpWinSCardDetailsOptions opts, ref DumpWinSCardDetailsContainer infoCont)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                if (ent == null) throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                StringBuilder builder = new StringBuilder();
                // The tag and length are printed as stored on the entry; the length is not checked
                // against the size of the value array.
                builder.AppendFormat("    Tag: {0}, Len: {1}", ent.tag, ent.len);
                if (ent.tag == TLVTAG.CCODE)
                {
                    builder.AppendFormat(" ({0})", TLVTAGString.Table[ent.tag]);
                    builder.Append("        Country Code: ");
                    // The value is dumped as hex with its ASCII form, using ent.len as the byte
                    // count. The label starts on the same line as the tag name, with no newline
                    // before it.
                    builder.Append(Utilities.DumpHexWithAscii(ent.value, ent.len));
                }
                else if (ent.tag == TLVTAG.IINO)
                {
                    builder.AppendFormat(" ({0})", TLVTAGString.Table[ent.tag]);
                    builder.Append("        Issuer identification number: ");
                    builder.Append(Utilities.DumpHexWithAscii(ent.value, ent.len));
                }
                else if (ent.tag == TLVTAG.CSDBYTE)
                {
                    builder.AppendFormat(" ({0})", TLVTAGString.Table[ent.tag]);
                    // The service data byte is printed in decimal. If value is empty, reading
                    // element 0 throws, and the failure is reported as SCARD_F_UNKNOWN_ERROR.
                    builder.AppendFormat("        Card service data byte: {0}\n", ent.value[0]);
                    // Each of the four upper bits is tested on its own. For example, 0xA0 has 0x80
                    // and 0x20 set, so it prints the full-DF-name selection line and the EF.DIR
                    // line.
                    if ((ent.value[0] & 0x80) == 0x80) builder.AppendFormat("            - Application selection by {0}\n", SCardServiceValueString.table[SCardServiceValue.FULLDFNAME]);
                    if ((ent.value[0] & 0x40) == 0x40) builder.AppendFormat("            - Application selection by {0}\n", SCardServiceValueString.table[SCardServiceValue.PARTDFNAME]);
                    if ((ent.value[0] & 0x20) == 0x20) builder.AppendFormat("            - {0}\n", SCardServiceValueString.table[SCardServiceValue.BERTLVEFDIR]);
                    if ((ent.value[0] & 0x10) == 0x10) builder.AppendFormat("            - {0}\n", SCardServiceValueString.table[SCardServiceValue.BERTLVEFATR]);
                    builder.Append("            - EF.DIR and EF.ATR access services : ");

                }
                if ((opts & DumpWinSCardDetailsOptions.CONSOLE) == DumpWinSCardDetailsOptions.CONSOLE)
                {
                    Console.WriteLine(builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.LOGFILE) == DumpWinSCardDetailsOptions.LOGFILE)
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger == null) return ret;
                    logger.Error("\n" + builder);
                }
                if ((opts & DumpWinSCardDetailsOptions.STRING) == DumpWinSCardDetailsOptions.STRING && infoCont != null)
                {
                    // The text is appended, so when DumpSCardATR lists several TLV entries, each
                    // call's new container holds only that entry's text.
                    infoCont.dumpString += builder.ToString();
                }
            }
            catch (Exception e)
            {
                string message = string.Empty;

                if (e.GetType() == typeof(SCardException))
                {
                    ret = (e as SCardException).returnCode;
                    message = "Smart Card exception occurred: " + e.Message;
                }
                else
                {
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS) ret = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                    message = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(message);
            }
            return ret;
        }
        /// <summary>
        /// Used by DumpSCardATR for each TLV entry. A failure for one entry returns the error
        /// marker for that entry only.
        /// </summary>
        public static string DumpTlvObjectToString(TLVENTRY ent)
        {
            DumpWinSCardDetailsContainer container = new DumpWinSCardDetailsContainer();
            if (DumpTlvObject(ent, DumpWinSCardDetailsOptions.STRING, ref container) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                return _errorString;
            else
                return container.dumpString;
        }
    }
}
