/*
 * Runs the services against SimulatedCar, whose static state every test resets and then changes as
 * needed. Each test gets its own PassthruService, connected through the first discovered API as
 * the app does, and records every connection event it raises. The tests cover connecting and
 * disconnecting, VIN reads, the licence check's refusals, and decoding, all-or-nothing reading and
 * write-then-read of the light records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SaabLedFixer.Models;
using SaabLedFixer.Services;
using SAE.J2534;
using Xunit;

namespace SaabLedFixer.Tests
{
    /// <summary>The services against the simulated car, connected as the app connects them.</summary>
    public class ServiceTests : IDisposable
    {
        private readonly PassthruService _passthru = new();
        private readonly List<bool> _connectionEvents = [];

        /// <summary>
        /// xUnit builds a new instance per test, so Reset here gives every test fresh car state.
        /// </summary>
        public ServiceTests()
        {
            SimulatedCar.Reset();
            _passthru.OnCarConnectionChanged += (_, connected) => _connectionEvents.Add(connected);
        }

        /// <summary>
        /// Runs after each test, and again after a test that already disconnected, which releases
        /// nothing further.
        /// </summary>
        public void Dispose() => _passthru.Disconnect();

        /// <summary>
        /// Only the API name and file name are used to connect.
        /// </summary>
        private Task<bool> Connect() => _passthru.ConnectToCar(J2534APIFactory.DiscoverAPIs().First());

        [Fact]
        public async Task Connect_ReadsBattery_AndDisconnectClearsIt()
        {
            SimulatedCar.BatteryMillivolts = 11850;

            Assert.True(await Connect());
            // 11850 millivolts divided by 1000 gives 11.85 volts.
            Assert.Equal(11.85, _passthru.ReadBatteryVoltage());

            _passthru.Disconnect();
            // Disconnect clears the device, so the reading is null, and the events show one
            // connect then one disconnect.
            Assert.Null(_passthru.ReadBatteryVoltage());
            Assert.Equal([true, false], _connectionEvents);
        }

        [Fact]
        public async Task Connect_WithNoInterface_Fails()
        {
            // A null API fails inside ConnectToCar's try block, so it returns false and no
            // connection event is raised.
            Assert.False(await _passthru.ConnectToCar(null!));
            Assert.Empty(_connectionEvents);
        }

        [Fact]
        public async Task ReadVin_GivesTheCarsVin()
        {
            SimulatedCar.Vin = "YS3FH41U671234567";
            var vinService = new VinService(_passthru);
            await Connect();

            Assert.True(await vinService.ReadVin());
            Assert.Equal("YS3FH41U671234567", vinService.GetVin());
        }

        [Fact]
        public async Task ReadVin_NotSeventeenCharacters_FailsAndClearsTheVin()
        {
            var vinService = new VinService(_passthru);
            await Connect();
            await vinService.ReadVin();
            // Sixteen characters fail the length check, and the failed read also clears the VIN
            // read just before.
            SimulatedCar.Vin = "YS3FH41U67123456";

            Assert.False(await vinService.ReadVin());
            Assert.Null(vinService.GetVin());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("YS3FD49Y581012345")]
        public async Task Licence_WithNoVinOrNoServer_IsRefused(string? vin)
        {
            // No VIN fails before any request; with a VIN, false is expected because the call
            // fails or gets no success status.
            Assert.False(await new ApiService().IsVinLicensedAsync(vin));
        }

        [Fact]
        public async Task ReadConfiguration_DecodesEveryLight()
        {
            // Front 0b10101 sets bits 0, 2 and 4; rear 0b111011 sets every bit except 2, so only
            // stop lights read false.
            SimulatedCar.UecRecord = [0x40, 0b10101];
            SimulatedCar.RecRecord = [0x90, 0b111011];
            var ledService = new LedService(_passthru);
            await Connect();

            Assert.True(await ledService.ReadCarConfiguration());

            var uec = await ledService.GetUecConfig();
            var rec = await ledService.GetRecConfig();
            Assert.Equal((0x40, true, false, true, false, true),
                (uec!.PwmValue, uec.ParkingLights, uec.FogLights, uec.LowBeams, uec.HighBeams, uec.TurnSignals));
            Assert.Equal((0x90, true, true, false, true, true, true),
                (rec!.PwmValue, rec.TailLights, rec.RearFogLights, rec.StopLights, rec.ReverseLight, rec.LicensePlate, rec.RearTurnSignals));
        }

        [Fact]
        public async Task ReadConfiguration_WhenOneModuleFails_KeepsNothing()
        {
            var ledService = new LedService(_passthru);
            await Connect();
            await ledService.ReadCarConfiguration();
            // A one-byte record makes the reply three bytes, which fails the four-byte pattern, so
            // the front config read earlier is dropped too.
            SimulatedCar.RecRecord = [0x8B];

            Assert.False(await ledService.ReadCarConfiguration());
            Assert.Null(await ledService.GetUecConfig());
            Assert.Null(await ledService.GetRecConfig());
        }

        [Fact]
        public async Task WriteConfiguration_IsReadBack()
        {
            var ledService = new LedService(_passthru);
            await Connect();
            var uec = new UecConfig { PwmValue = 0x20, LowBeams = true };
            var rec = new RecConfig { PwmValue = 0xFF, StopLights = true, RearTurnSignals = true };

            // Front flags become 0x04 and rear flags 0x24, which the read back decodes to the same
            // switches and frequency bytes.
            Assert.True(await ledService.WriteCarConfiguration(uec, rec));
            await ledService.ReadCarConfiguration();

            var readUec = await ledService.GetUecConfig();
            var readRec = await ledService.GetRecConfig();
            Assert.Equal((0x20, false, false, true, false, false),
                (readUec!.PwmValue, readUec.ParkingLights, readUec.FogLights, readUec.LowBeams, readUec.HighBeams, readUec.TurnSignals));
            Assert.Equal((0xFF, false, false, true, false, false, true),
                (readRec!.PwmValue, readRec.TailLights, readRec.RearFogLights, readRec.StopLights, readRec.ReverseLight, readRec.LicensePlate, readRec.RearTurnSignals));
        }

        [Fact]
        public async Task WriteConfiguration_WhileDisconnected_Fails()
        {
            // With no channel, the front write gets a null reply, so the method returns false
            // without sending the rear record.
            Assert.False(await new LedService(_passthru).WriteCarConfiguration(new UecConfig(), new RecConfig()));
        }
    }
}
