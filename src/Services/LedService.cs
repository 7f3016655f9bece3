/*
 * Reads and writes the two-byte light record of the front and rear modules through
 * PassthruService, turning the flag byte into the model switches and back. A read fills both
 * cached configs or neither; the Get methods only hand back that cache, so they give null until
 * ReadCarConfiguration succeeds. A write sends the front record first and the rear only if the
 * front acknowledged.
 */
using System.Threading.Tasks;
using SaabLedFixer.Models;
using Serilog;

namespace SaabLedFixer.Services
{
    /// <summary>
    /// Reads and writes the bulb-check light record of the UEC and the REC: [check frequency, flags],
    /// where flag bit i is the i-th light in the model's order.
    /// </summary>
    public class LedService(PassthruService passthruService)
    {
        private const byte LightRecordDid = 0x71;
        private UecConfig? _uecConfig;
        private RecConfig? _recConfig;

        public async Task<bool> ReadCarConfiguration()
        {
            (_uecConfig, _recConfig) = (null, null);
            // Both configs are cleared first, so any failure leaves both null; if the front read
            // fails, the rear module is not asked at all.
            if (await ReadRecord(PassthruService.Uec) is not [var uecPwm, var uecFlags]
                || await ReadRecord(PassthruService.Rec) is not [var recPwm, var recFlags])
                return false;

            // Example: front flags 0b10101 set bits 0, 2 and 4, giving parking lights, low beams
            // and turn signals on, fog lights and high beams off.
            _uecConfig = new UecConfig
            {
                PwmValue = uecPwm,
                ParkingLights = IsSet(uecFlags, 0),
                FogLights = IsSet(uecFlags, 1),
                LowBeams = IsSet(uecFlags, 2),
                HighBeams = IsSet(uecFlags, 3),
                TurnSignals = IsSet(uecFlags, 4),
            };
            _recConfig = new RecConfig
            {
                PwmValue = recPwm,
                TailLights = IsSet(recFlags, 0),
                RearFogLights = IsSet(recFlags, 1),
                StopLights = IsSet(recFlags, 2),
                ReverseLight = IsSet(recFlags, 3),
                LicensePlate = IsSet(recFlags, 4),
                RearTurnSignals = IsSet(recFlags, 5),
            };
            return true;
        }

        public Task<UecConfig?> GetUecConfig() => Task.FromResult(_uecConfig);

        public Task<RecConfig?> GetRecConfig() => Task.FromResult(_recConfig);

        /// <summary>Writes the UEC, then the REC; stops at the first module that does not acknowledge.</summary>
        public async Task<bool> WriteCarConfiguration(UecConfig uec, RecConfig rec) =>
            await WriteRecord(PassthruService.Uec, uec.PwmValue,
                Flags(uec.ParkingLights, uec.FogLights, uec.LowBeams, uec.HighBeams, uec.TurnSignals))
            && await WriteRecord(PassthruService.Rec, rec.PwmValue,
                Flags(rec.TailLights, rec.RearFogLights, rec.StopLights, rec.ReverseLight, rec.LicensePlate, rec.RearTurnSignals));

        /// <summary>
        /// The reply must be exactly four bytes: 0x5A, the echoed record id, then the two record
        /// bytes, which are returned; a null, short or long reply gives null.
        /// </summary>
        private async Task<byte[]?> ReadRecord(CarModule module)
        {
            var reply = await passthruService.SendRequest(module, 0x1A, LightRecordDid);
            if (reply is [0x5A, LightRecordDid, _, _])
                return reply[2..];
            Log.Error("Could not read the {Module} light settings; its reply: {Reply}", module.Name, reply);
            return null;
        }

        private async Task<bool> WriteRecord(CarModule module, byte pwmValue, byte flags)
        {
            var reply = await passthruService.SendRequest(module, 0x3B, LightRecordDid, pwmValue, flags);
            // Only an exact two-byte acknowledgement counts; anything else, including null when
            // disconnected, is logged and gives false.
            if (reply is [0x7B, LightRecordDid])
                return true;
            Log.Error("Writing the {Module} light settings failed; its reply: {Reply}", module.Name, reply);
            return false;
        }

        /// <summary>
        /// Example: flags 0x3F with bit 5 gives 0x3F &amp; 0x20 = 0x20, so true.
        /// </summary>
        private static bool IsSet(byte flags, int bit) => (flags & (1 << bit)) != 0;

        /// <summary>
        /// Argument position becomes the bit number. Example: rear stop lights (third) and rear
        /// turn signals (sixth) set bits 2 and 5, giving 0x24.
        /// </summary>
        private static byte Flags(params bool[] lights)
        {
            byte flags = 0;
            for (var bit = 0; bit < lights.Length; bit++)
                if (lights[bit])
                    flags |= (byte)(1 << bit);
            return flags;
        }
    }
}
