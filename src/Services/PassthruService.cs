using System;
using System.Buffers.Binary;
using System.Threading.Tasks;
using SAE.J2534;
using Serilog;

namespace SaabLedFixer.Services
{
    /// <summary>A light module on the car's bus and the CAN ids it is asked and answers on.</summary>
    public record CarModule(string Name, uint RequestId, uint ResponseId);

    /// <summary>
    /// Holds the connection to the car through a J2534 PassThru interface: the device, and one ISO15765
    /// channel on which the UEC and the REC are asked.
    /// </summary>
    public class PassthruService
    {
        public static readonly CarModule Uec = new("UEC", 0x242, 0x642);
        public static readonly CarModule Rec = new("REC", 0x243, 0x643);

        private J2534API? _api;
        private J2534Device? _device;
        private J2534Channel? _channel;

        public event EventHandler<bool>? OnCarConnectionChanged;

        public Task<bool> ConnectToCar(APIInfo api) => Task.Run(() =>
        {
            try
            {
                _api = Opened(J2534APIFactory.LoadAPI(api.FileName));
                _device = Opened(_api.OpenDevice());
                _channel = Opened(_device.OpenChannel(Protocol.ISO15765, Baud.ISO15765_500000));
                foreach (var module in new[] { Uec, Rec })
                {
                    Opened(_channel.StartMsgFilter(Filter.FLOW_CONTROL_FILTER, [0xFF, 0xFF, 0xFF, 0xFF],
                        CanId(module.ResponseId), CanId(module.RequestId)));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not open the J2534 interface {Api}", api?.Name);
                Release();
                return false;
            }
            Log.Information("Connected through {Api}", api.Name);
            OnCarConnectionChanged?.Invoke(this, true);
            return true;
        });

        public void Disconnect()
        {
            Release();
            Log.Information("Disconnected");
            OnCarConnectionChanged?.Invoke(this, false);
        }

        /// <summary>The battery voltage in volts; null when not connected or the reading fails.</summary>
        public double? ReadBatteryVoltage()
        {
            var reading = _device?.MeasureBatteryVoltage();
            return reading is { IsSuccess: true } ? reading.Value / 1000.0 : null;
        }

        /// <summary>
        /// Sends a diagnostic request to a module and returns its reply without the CAN id; null when not
        /// connected or the module does not answer.
        /// </summary>
        public Task<byte[]?> SendRequest(CarModule module, params byte[] request) => Task.Run(() =>
        {
            if (_channel is null || !_channel.SendMessage([.. CanId(module.RequestId), .. request]).IsSuccess)
            {
                Log.Error("Could not send a request to the {Module}", module.Name);
                return null;
            }
            while (_channel.ReadMessage() is { IsSuccess: true, Value: { } message })
            {
                if (BinaryPrimitives.ReadUInt32BigEndian(message) == module.ResponseId)
                    return message[4..];
            }
            Log.Error("No reply from the {Module}", module.Name);
            return null;
        });

        private static byte[] CanId(uint id)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, id);
            return bytes;
        }

        private static T Opened<T>(Result<T> result) =>
            result.IsSuccess ? result.Value! : throw new InvalidOperationException(result.Error);

        private void Release()
        {
            _channel?.Dispose();
            _device?.Dispose();
            _api?.Dispose();
            (_channel, _device, _api) = (null, null, null);
        }
    }
}
