// Stand-in for the car behind the PassThru interface: a Saab 9-3 whose UEC (front) and REC (rear) light
// modules answer GMLAN requests from the state below, which tests and tries set. Not the real car.
using System.Text;

namespace SAE.J2534
{
    public static class SimulatedCar
    {
        private const uint UecRequestId = 0x242, RecRequestId = 0x243, ResponseOffset = 0x400;
        private const byte VinDid = 0x90, LightRecordDid = 0x71;

        public static string Vin { get; set; } = null!;
        public static int BatteryMillivolts { get; set; }
        /// <summary>Light records: [check frequency, flags].</summary>
        public static byte[] UecRecord { get; set; } = null!;
        public static byte[] RecRecord { get; set; } = null!;

        static SimulatedCar() => Reset();

        /// <summary>A well-formed Saab VIN, 12.6 V, and factory light records.</summary>
        public static void Reset()
        {
            Vin = "YS3FD49Y581012345";
            BatteryMillivolts = 12600;
            UecRecord = [0x8B, 0x1F];
            RecRecord = [0x8B, 0x3F];
        }

        /// <summary>The module's reply to a request, or null when no module has that request id.</summary>
        internal static (uint ResponseId, byte[] Data)? Answer(uint requestId, byte[] request)
        {
            var isUec = requestId == UecRequestId;
            if (!isUec && requestId != RecRequestId)
                return null;
            byte[] data = request switch
            {
                [0x1A, VinDid] when isUec => [0x5A, VinDid, .. Encoding.ASCII.GetBytes(Vin)],
                [0x1A, LightRecordDid] => [0x5A, LightRecordDid, .. isUec ? UecRecord : RecRecord],
                [0x3B, LightRecordDid, _, _] => Store(isUec, request[2..]),
                [0x1A or 0x3B, ..] => [0x7F, request[0], 0x31],
                _ => [0x7F, request[0], 0x11],
            };
            return (requestId + ResponseOffset, data);
        }

        private static byte[] Store(bool isUec, byte[] record)
        {
            if (isUec)
                UecRecord = record;
            else
                RecRecord = record;
            return [0x7B, LightRecordDid];
        }
    }
}
