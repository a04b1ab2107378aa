/*
 * Defines the status object returned to callers of the license check, and the record that is
 * serialized to JSON, encrypted and stored as the local activation file.
 */
using Newtonsoft.Json;

namespace QUANOVIO.License
{
    public class LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public int           TrialDaysLeft { get; set; }
        public System.DateTime? ExpiryDate { get; set; }
    }

    /// <summary>
    /// Each property is pinned to an explicit JSON name, so renaming a property keeps stored
    /// activation files readable.
    /// </summary>
    internal class LicenseData
    {
        [JsonProperty("Key")]
        public string Key { get; set; } = "";

        [JsonProperty("Email")]
        public string Email { get; set; } = "";

        [JsonProperty("MachineId")]
        public string MachineId { get; set; } = "";

        [JsonProperty("ActivatedAt")]
        public System.DateTime ActivatedAt { get; set; }

        [JsonProperty("ExpiryDate")]
        public System.DateTime ExpiryDate { get; set; }

    }
}
