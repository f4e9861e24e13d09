/*
 * Holds the fixed names and defaults that the service shares: the registry paths and value names
 * for settings and licensing, and the default port and save flags that ReadSettings falls back on
 * when the registry has none.
 */
namespace CVApp
{
    public class CVConstants
    {
        public const string CVServiceName = "UiPathComputerVision";
        public const string CVServiceSettingsRegKey = @"SOFTWARE\UiPathComputerVision\Settings";
        public const string PortSubKey = @"Port";
        public const string SaveRequestSubKey = @"SaveRequest";
        public const string SaveFailureSubKey = @"SaveFailure";
        public const string RequestDataFolderSubKey = @"RequestDataDir";

        public const int RestartCmd = 222;
        /// <summary>
        /// Default listener port; the post-processing server takes the next port up.
        /// </summary>
        public const int Port = 8051;
        public const bool SaveRequests = false;
        public const bool SaveFailures = false;

        public const string CVServiceLicensingRegKey = @"SOFTWARE\UiPathComputerVision\Licensing";
        public const string ActivationIdSubKey = @"ActivationId";
        public const string LicenseKeySubKey = @"LicenseKey";
        public const string LicenseStatusSubKey = @"LicenseStatus";
        public const string LicenseSubKey = @"License";
        public const string InvalidLicense = "Missing, invalid or expired license";
    }
}
