/*
 * Rear check frequency byte plus one switch per rear light; LedService maps switch order to flag
 * bits.
 */
namespace SaabLedFixer.Models
{
    /// <summary>The REC's (rear) bulb-check settings.</summary>
    public class RecConfig
    {
        public byte PwmValue { get; set; }
        public bool TailLights { get; set; }
        public bool RearFogLights { get; set; }
        public bool StopLights { get; set; }
        public bool ReverseLight { get; set; }
        public bool LicensePlate { get; set; }
        /// <summary>
        /// Bit 5, the highest rear flag.
        /// </summary>
        public bool RearTurnSignals { get; set; }
    }
}
