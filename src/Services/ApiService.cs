/*
 * Asks an HTTP licence endpoint about a VIN and reduces every outcome to a bool: only a success
 * status gives true, while a missing VIN, a refusal or any exception is logged and gives false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace SaabLedFixer.Services
{
    /// <summary>Asks the licence server whether a VIN is licensed.</summary>
    public class ApiService
    {
        /// <summary>
        /// The base address ends in a slash, so the relative "license/{vin}" is appended to it
        /// rather than replacing its last segment.
        /// </summary>
        private readonly HttpClient _client = new() { BaseAddress = new Uri("https://api.updates.example/LED/") };

        public async Task<bool> IsVinLicensedAsync(string? vin)
        {
            if (string.IsNullOrEmpty(vin))
            {
                Log.Error("No VIN to check a licence for");
                return false;
            }
            try
            {
                using var response = await _client.GetAsync($"license/{vin}");
                if (response.IsSuccessStatusCode)
                    return true;
                // A non-success status is logged with its numeric code before falling through to
                // false.
                Log.Error("The licence server refused VIN {Vin}: {Status}", vin, (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The licence server could not be reached");
            }
            return false;
        }
    }
}
