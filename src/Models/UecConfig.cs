/*
 * Front check frequency byte plus one switch per front light.
 */
namespace SaabLedFixer.Models
{
    /// <summary>The UEC's (front) bulb-check settings.</summary>
    public class UecConfig
    {
        public byte PwmValue { get; set; }
        public bool ParkingLights { get; set; }
        public bool FogLights { get; set; }
        public bool LowBeams { get; set; }
        public bool HighBeams { get; set; }
        /// <summary>
        /// Bit 4, the highest front flag.
        /// </summary>
        public bool TurnSignals { get; set; }
    }
}
