/*
 * Reads the VIN from the front module through the shared PassthruService and caches it. Every read
 * overwrites the cache, so a failed read also clears a VIN read earlier.
 */
using System.Text;
using System.Threading.Tasks;
using Serilog;

namespace SaabLedFixer.Services
{
    /// <summary>Reads the car's VIN from the UEC and keeps it.</summary>
    public class VinService(PassthruService passthruService)
    {
        private const byte VinDid = 0x90;
        private string? _vin;

        public async Task<bool> ReadVin()
        {
            var reply = await passthruService.SendRequest(PassthruService.Uec, 0x1A, VinDid);
            // Needs 0x5A, the echoed VIN id and exactly 17 further bytes, decoded as ASCII; a null
            // reply or any other length yields null.
            _vin = reply is [0x5A, VinDid, .. var vin] && vin.Length == 17 ? Encoding.ASCII.GetString(vin) : null;
            if (_vin is null)
                Log.Error("The UEC gave no 17-character VIN; its reply: {Reply}", reply);
            return _vin is not null;
        }

        public string? GetVin() => _vin;

        public void ClearVin() => _vin = null;
    }
}
