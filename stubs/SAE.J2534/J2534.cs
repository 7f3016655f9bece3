// Stand-in for the J2534-Sharp library (namespace SAE.J2534) and for the PassThru interface it drives,
// which are not to be had here. Only the members that Saab Led Fixer calls; the interface is plugged
// into the SimulatedCar beside this file. Segmentation is the interface's work, so a message is a
// 4-byte big-endian CAN id followed by the diagnostic bytes.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace SAE.J2534
{
    public record Result<T>(T? Value, string? Error = null)
    {
        public bool IsSuccess => Error is null;
    }

    public record APIInfo(string Name, string FileName, string Details);

    public enum Protocol { ISO15765 = 6 }

    public enum Baud { ISO15765_500000 = 500000 }

    public enum Filter { FLOW_CONTROL_FILTER = 3 }

    public static class J2534APIFactory
    {
        private static readonly APIInfo Simulated =
            new("Simulated PassThru", "SimulatedPassThru.dll", "Stand-in interface on a simulated Saab 9-3");

        public static IEnumerable<APIInfo> DiscoverAPIs() => [Simulated];

        public static Result<J2534API> LoadAPI(string fileName) =>
            fileName == Simulated.FileName ? new(new J2534API()) : new(null, $"No J2534 library at {fileName}");
    }

    public sealed class J2534API : IDisposable
    {
        public Result<J2534Device> OpenDevice() => new(new J2534Device());

        public void Dispose() { }
    }

    public sealed class J2534Device : IDisposable
    {
        public Result<J2534Channel> OpenChannel(Protocol protocol, Baud baud) => new(new J2534Channel());

        /// <summary>The car's battery voltage in millivolts.</summary>
        public Result<int> MeasureBatteryVoltage() => new(SimulatedCar.BatteryMillivolts);

        public void Dispose() { }
    }

    public sealed class J2534Channel : IDisposable
    {
        private readonly HashSet<uint> _filteredIds = [];
        private readonly Queue<byte[]> _received = new();

        /// <summary>Lets replies on the pattern's id through, with flow control sent on flowControl's id.</summary>
        public Result<int> StartMsgFilter(Filter type, byte[] mask, byte[] pattern, byte[] flowControl)
        {
            _filteredIds.Add(BinaryPrimitives.ReadUInt32BigEndian(pattern));
            return new(_filteredIds.Count);
        }

        public Result<int> SendMessage(byte[] message)
        {
            var reply = SimulatedCar.Answer(BinaryPrimitives.ReadUInt32BigEndian(message), message[4..]);
            if (reply is { } r && _filteredIds.Contains(r.ResponseId))
            {
                var received = new byte[4 + r.Data.Length];
                BinaryPrimitives.WriteUInt32BigEndian(received, r.ResponseId);
                r.Data.CopyTo(received, 4);
                _received.Enqueue(received);
            }
            return new(1);
        }

        public Result<byte[]> ReadMessage() =>
            _received.TryDequeue(out var message) ? new(message) : new(null, "ERR_BUFFER_EMPTY");

        public void Dispose() => _received.Clear();
    }
}
