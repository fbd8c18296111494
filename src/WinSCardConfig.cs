/*
 * Holds process-wide settings in static properties, so all code reading them sees the last value
 * assigned.
 */
using System.Collections.Generic;
namespace BravaRa
{
	public static class WinSCardConfig
    {
        public static bool DisableUpdateDeviceInfoChecks { get; set; }
		public static bool SkipSupportedReaderHardwareChecks { get; set; }
		/// <summary>
		/// Stays null until some caller assigns a list, because the property has no initializer.
		/// </summary>
		public static List<string> DeniedReaderList { get; set; }
	}
}
