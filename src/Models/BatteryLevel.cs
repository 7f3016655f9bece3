/*
 * Battery states; Unknown comes first, so it is the default value.
 */
namespace SaabLedFixer.Models
{
    public enum BatteryLevel
    {
        Unknown,
        Normal,
        Low,
        Critical
    }
}
