using System;
using System.Text;
using Newtonsoft.Json;

namespace CVLicense
{
    /// <summary>
    /// The licence stored in the registry's License value: base64 of its JSON.
    /// </summary>
    public class LicenseModel
    {
        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public long EndDate { get; set; }

        public static LicenseModel Deserialize(string licenseBase64)
        {
            return JsonConvert.DeserializeObject<LicenseModel>(Encoding.UTF8.GetString(Convert.FromBase64String(licenseBase64)));
        }
    }
}
