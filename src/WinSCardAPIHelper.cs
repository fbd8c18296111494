using SCardInfo;
namespace BravaRa
{
    using System.ComponentModel;
    using System.Security.Principal;
    using System.Resources;
    using System.Globalization;
    using System.Reflection;
    using NLog;
    using NLog.Fluent;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class WinSCardAPIResources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal WinSCardAPIResources()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new System.Resources.ResourceManager("BravaRa.WinSCardAPIResources", typeof(WinSCardAPIResources).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string ATRLISTNOTINITIALIZED
        {
            get
            {
                return ResourceManager.GetString("ATRLISTNOTINITIALIZED", resourceCulture);
            }
        }

        public static string ATRSTRTOBYTEARRAYFAILED
        {
            get
            {
                return ResourceManager.GetString("ATRSTRTOBYTEARRAYFAILED", resourceCulture);
            }
        }

        public static string CARDRDRNAMENOTSET
        {
            get
            {
                return ResourceManager.GetString("CARDRDRNAMENOTSET", resourceCulture);
            }
        }

        public static string CARDSERIESCONVERTFAILED
        {
            get
            {
                return ResourceManager.GetString("CARDSERIESCONVERTFAILED", resourceCulture);
            }
        }

        public static string DENIEDRDRLISTNOTINITD
        {
            get
            {
                return ResourceManager.GetString("DENIEDRDRLISTNOTINITD", resourceCulture);
            }
        }

        public static string FAILEDTODETERMINEREADERSUPPORT
        {
            get
            {
                return ResourceManager.GetString("FAILEDTODETERMINEREADERSUPPORT", resourceCulture);
            }
        }

        public static string FAILEDTOFINDCARDINFOBYATR
        {
            get
            {
                return ResourceManager.GetString("FAILEDTOFINDCARDINFOBYATR", resourceCulture);
            }
        }

        public static string GETATTRIBARRAYFAILED
        {
            get
            {
                return ResourceManager.GetString("GETATTRIBARRAYFAILED", resourceCulture);
            }
        }

        public static string GETATTRIBBYTEFAILED
        {
            get
            {
                return ResourceManager.GetString("GETATTRIBBYTEFAILED", resourceCulture);
            }
        }

        public static string GETATTRIBDWORDFAILED
        {
            get
            {
                return ResourceManager.GetString("GETATTRIBDWORDFAILED", resourceCulture);
            }
        }


        public static string GETATTRIBSTRINGFAILED
        {
            get
            {
                return ResourceManager.GetString("GETATTRIBSTRINGFAILED", resourceCulture);
            }
        }

        public static string GETSCARDATRFAIL
        {
            get
            {
                return ResourceManager.GetString("GETSCARDATRFAIL", resourceCulture);
            }
        }

        public static string HISTORICALBYTESZINVALID
        {
            get
            {
                return ResourceManager.GetString("HISTORICALBYTESZINVALID", resourceCulture);
            }
        }

        public static string IDENTIFYCARDTYPEFAILED
        {
            get
            {
                return ResourceManager.GetString("IDENTIFYCARDTYPEFAILED", resourceCulture);
            }
        }

        public static string INVALIDARGS
        {
            get
            {
                return ResourceManager.GetString("INVALIDARGS", resourceCulture);
            }
        }

        public static string INVALIDATR
        {
            get
            {
                return ResourceManager.GetString("INVALIDATR", resourceCulture);
            }
        }

        public static string ISSUPPORTEDSCARDRDR_FAILED
        {
            get
            {
                return ResourceManager.GetString("ISSUPPORTEDSCARDRDR_FAILED", resourceCulture);
            }
        }

        public static string MSUICCISOREADER
        {
            get
            {
                return ResourceManager.GetString("MSUICCISOREADER", resourceCulture);
            }
        }

        public static string NOREADERSPRESENT
        {
            get
            {
                return ResourceManager.GetString("NOREADERSPRESENT", resourceCulture);
            }
        }

        public static string PRDRENVSCARDRDRSUPPORTED
        {
            get
            {
                return ResourceManager.GetString("PRDRENVSCARDRDRSUPPORTED", resourceCulture);
            }
        }

        public static string RDRWINHELLOFORBUSSINESS
        {
            get
            {
                return ResourceManager.GetString("RDRWINHELLOFORBUSSINESS", resourceCulture);
            }
        }

        public static string REGLOCATIONSINVALID
        {
            get
            {
                return ResourceManager.GetString("REGLOCATIONSINVALID", resourceCulture);
            }
        }

        public static string REGPOLICIES
        {
            get
            {
                return ResourceManager.GetString("REGPOLICIES", resourceCulture);
            }
        }

        public static string ROOTUICCISO
        {
            get
            {
                return ResourceManager.GetString("ROOTUICCISO", resourceCulture);
            }
        }

        public static string SCARDCONNECTFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDCONNECTFAIL", resourceCulture);
            }
        }

        public static string SCARDCTXINVALID
        {
            get
            {
                return ResourceManager.GetString("SCARDCTXINVALID", resourceCulture);
            }
        }

        public static string SCARDESTABLISHCTXFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDESTABLISHCTXFAIL", resourceCulture);
            }
        }

        public static string SCARDFREEMEMFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDFREEMEMFAIL", resourceCulture);
            }
        }

        public static string SCARDFREEMEMFAIL2
        {
            get
            {
                return ResourceManager.GetString("SCARDFREEMEMFAIL2", resourceCulture);
            }
        }

        public static string SCARDGETATTRIBFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDGETATTRIBFAIL", resourceCulture);
            }
        }

        public static string SCARDGETDEVICETYPEIDFAILED
        {
            get
            {
                return ResourceManager.GetString("SCARDGETDEVICETYPEIDFAILED", resourceCulture);
            }
        }

        public static string SCARDGETDEVTYPEIDFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDGETDEVTYPEIDFAIL", resourceCulture);
            }
        }

        public static string SCARDGETREADERDEVICEINSTIDFAILED
        {
            get
            {
                return ResourceManager.GetString("SCARDGETREADERDEVICEINSTIDFAILED", resourceCulture);
            }
        }

        public static string SCARDGETREADERDEVICEINSTIDFAILEDEX
        {
            get
            {
                return ResourceManager.GetString("SCARDGETREADERDEVICEINSTIDFAILEDEX", resourceCulture);
            }
        }

        public static string SCARDGETSTATUSCHANGED
        {
            get
            {
                return ResourceManager.GetString("SCARDGETSTATUSCHANGED", resourceCulture);
            }
        }

        public static string SCARDGETSTATUSCHANGEFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDGETSTATUSCHANGEFAIL", resourceCulture);
            }
        }

        public static string SCARDGETSTATUSCHANGETIMEOUT
        {
            get
            {
                return ResourceManager.GetString("SCARDGETSTATUSCHANGETIMEOUT", resourceCulture);
            }
        }

        public static string SCARDLISTREADERSFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDLISTREADERSFAIL", resourceCulture);
            }
        }

        public static string SCARDRDRINDENIEDLIST
        {
            get
            {
                return ResourceManager.GetString("SCARDRDRINDENIEDLIST", resourceCulture);
            }
        }

        public static string SCARDRDRNAMEINVALID
        {
            get
            {
                return ResourceManager.GetString("SCARDRDRNAMEINVALID", resourceCulture);
            }
        }

        public static string SCARDSTATUSFAIL
        {
            get
            {
                return ResourceManager.GetString("SCARDSTATUSFAIL", resourceCulture);
            }
        }

        public static string STARTCHANGESTAGEWAIT
        {
            get
            {
                return ResourceManager.GetString("STARTCHANGESTAGEWAIT", resourceCulture);
            }
        }

        public static string STATECHANGEOBTAINED
        {
            get
            {
                return ResourceManager.GetString("STATECHANGEOBTAINED", resourceCulture);
            }
        }

        public static string SWDUICCISO
        {
            get
            {
                return ResourceManager.GetString("SWDUICCISO", resourceCulture);
            }
        }

        public static string UICCISODEVICE
        {
            get
            {
                return ResourceManager.GetString("UICCISODEVICE", resourceCulture);
            }
        }

        public static string UNSUPPORTED_READER
        {
            get
            {
                return ResourceManager.GetString("UNSUPPORTED_READER", resourceCulture);
            }
        }

        public static string UPDATEATRANDSCARDINFOFAILED
        {
            get
            {
                return ResourceManager.GetString("UPDATEATRANDSCARDINFOFAILED", resourceCulture);
            }
        }

        public static string UPDATEATTRIBSFAILED
        {
            get
            {
                return ResourceManager.GetString("UPDATEATTRIBSFAILED", resourceCulture);
            }
        }

        public static string UPDATEDCARDINFO
        {
            get
            {
                return ResourceManager.GetString("UPDATEDCARDINFO", resourceCulture);
            }
        }

        public static string UPDATESMARTCARDDETAILSFAILED
        {
            get
            {
                return ResourceManager.GetString("UPDATESMARTCARDDETAILSFAILED", resourceCulture);
            }
        }

        public static string UPDATINGCARDINFO
        {
            get
            {
                return ResourceManager.GetString("UPDATINGCARDINFO", resourceCulture);
            }
        }

        public static string WINVERDOESNOTSUPPORT
        {
            get
            {
                return ResourceManager.GetString("WINVERDOESNOTSUPPORT", resourceCulture);
            }
        }
    }

    public static class WinSCardConstants
    {
        public static uint ADPUBUFF_MAX_SZ = 255;

        public static uint SC_OK = 0x00000000;
        public static uint SC_BAD = 0x0000BEDA;
    }
}
