/*
 * Decides whether the service may run: the result is true only when the licensing registry key
 * holds a License value whose deserialized end date has not yet passed.
 */
using CVLicense.Helpers;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
namespace CVApp
{
    public class CVLicense
    {
        public static bool IsValid()
        {
            var key = Registry.LocalMachine.OpenSubKey(CVConstants.CVServiceLicensingRegKey, true);
            if (key == null)
            {
                return false;
            }

            var licenseString = (string) key.GetValue("License");
            if (licenseString == null)
            {
                return false;
            }

            var licenseModel = global::CVLicense.LicenseModel.Deserialize(licenseString);


            // The end date is a Unix timestamp, and the license stays valid up to that instant.
            return DateTimeHelper.UnixTimestampToDateTime(licenseModel.EndDate) >= DateTime.Now;
        }
    }
}
