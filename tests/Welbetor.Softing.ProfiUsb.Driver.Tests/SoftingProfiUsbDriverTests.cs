/*
 * Runs SoftingProfiUsbDriver through connect, write and read-back of records, a second driver
 * taking over the same device, disconnect and error paths. Each AbortRequestedEvent code is
 * recorded in mAborts. The expected error codes are strings: "239" after another driver took the
 * device, "0100" with no open connection, "3" for a station address the board refuses, and "7" for
 * an unknown request type. xUnit builds a new instance per test, so mAborts starts empty each
 * time.
 */
using System.Collections.Generic;
using Welbetor.CommDriver.DataTypes;
using Welbetor.Softing.ProfiUsb.Driver;
using Xunit;

namespace Welbetor.Softing.ProfiUsb.Driver.Tests
{
    // The simulated bus is shared by the process: each test talks to a device address of its own.
    public class SoftingProfiUsbDriverTests
    {
        private readonly List<string> mAborts = new List<string>();

        /// <summary>
        /// The handler is attached before Init and Connect so that aborts raised while connecting
        /// are also recorded. The assert makes a failed connect fail the calling test right here.
        /// </summary>
        private SoftingProfiUsbDriver ConnectedDriver(string deviceAddress)
        {
            SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver();
            driver.AbortRequestedEvent += (errorCode, errorMessage) => mAborts.Add(errorCode);
            driver.Init(new SoftingDriverInfo());
            Assert.Equal(string.Empty, driver.Connect(new Dpv1DriverConnectRequest { DeviceAddress = deviceAddress }).ErrorCode);
            return driver;
        }

        private static DriverTransactionResponse Write(SoftingProfiUsbDriver driver, params byte[] data)
        {
            // RequestId is left at 0. Every write and read in these tests uses slot 1, and reads
            // default to index 10.
            return driver.PerformTransaction(new ProfibusDriverWriteTransactionRequest { Slot = 1, Index = 10, RequestByte = data });
        }

        private static DriverTransactionResponse Read(SoftingProfiUsbDriver driver, byte index = 10)
        {
            return driver.PerformTransaction(new ProfibusDriverReadTransactionRequest { Slot = 1, Index = index });
        }

        [Fact]
        public void ConnectAnswersMaxDataLenAndEchoesNetworkAddresses()
        {
            SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver();
            driver.Init(new SoftingDriverInfo());
            byte[] mac = { 1, 2, 3, 4, 5, 6 };
            Dpv1DriverConnectResponse response = (Dpv1DriverConnectResponse)driver.Connect(new Dpv1DriverConnectRequest
            {
                DeviceAddress = "10",
                SrcNetworkAddress = new ProfibusDriverNetworkAddress(0, 1, mac),
                DestNetworkAddress = new ProfibusDriverNetworkAddress(2, 3, null)
            });

            Assert.Equal(string.Empty, response.ErrorCode);
            // 240 is the max data length expected with default SoftingDriverInfo settings. The
            // addresses come back echoed: the source keeps its MAC bytes, and a null destination
            // MAC returns as an empty array, not null.
            Assert.Equal(240, response.MaxDataLen);
            Assert.Equal(10, response.DeviceAddress);
            Assert.Equal(1, response.SrcNetworkAddress.Scl);
            Assert.Equal(mac, response.SrcNetworkAddress.NetworkMacAddress);
            Assert.Equal(2, response.DestNetworkAddress.Api);
            Assert.Empty(response.DestNetworkAddress.NetworkMacAddress);
            Assert.Equal(CommDriverType.Profibus, driver.DriverType);
            Assert.True(driver.HasConnection);
        }

        [Fact]
        public void WrittenRecordReadsBackAndUnwrittenOneAnswersError()
        {
            SoftingProfiUsbDriver driver = ConnectedDriver("11");

            Assert.Equal(string.Empty, Write(driver, 0x0A, 0x0B).ErrorCode);
            Assert.Equal(new byte[] { 0x0A, 0x0B }, Read(driver).Data);

            // Index 11 was never written, so the read must answer an error code and null Data.
            DriverTransactionResponse unwritten = Read(driver, 11);
            Assert.NotEqual(string.Empty, unwritten.ErrorCode);
            Assert.Null(unwritten.Data);
        }

        [Fact]
        public void WriteAfterTakeOverReconnectsAndSucceeds()
        {
            // The second connect to address 12 takes the device over. The first driver's write is
            // still expected to succeed and read back, after which the second driver is the one
            // answered with "239".
            SoftingProfiUsbDriver driver = ConnectedDriver("12");
            SoftingProfiUsbDriver other = ConnectedDriver("12");

            Assert.Equal(string.Empty, Write(driver, 7).ErrorCode);
            Assert.Equal(new byte[] { 7 }, Read(driver).Data);
            Assert.Equal("239", Read(other).ErrorCode);
        }

        [Fact]
        public void ReadAfterTakeOverAnswers239AndRequestsAbort()
        {
            SoftingProfiUsbDriver driver = ConnectedDriver("13");
            // This second driver also logs into mAborts. Expecting exactly one "239" therefore
            // also checks that taking over raises no abort on its side.
            ConnectedDriver("13");

            Assert.Equal("239", Read(driver).ErrorCode);
            Assert.Equal(new[] { "239" }, mAborts);
            // After the abort the driver counts as unconnected, so the next read answers "0100"
            // instead of "239".
            Assert.Equal("0100", Read(driver).ErrorCode);
            Assert.False(driver.HasConnection);
        }

        [Fact]
        public void ConnectToOwnStationAddressAnswersErrorAndRequestsAbort()
        {
            SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver();
            driver.AbortRequestedEvent += (errorCode, errorMessage) => mAborts.Add(errorCode);
            // The board's own station address equals the target, so the connect must fail and
            // raise an abort carrying the same code it returns.
            driver.Init(new SoftingDriverInfo { StationAddress = 14 });

            DriverConnectResponse response = driver.Connect(new Dpv1DriverConnectRequest { DeviceAddress = "14" });

            Assert.NotEqual(string.Empty, response.ErrorCode);
            Assert.Equal(new[] { response.ErrorCode }, mAborts);
        }

        [Fact]
        public void ConnectWithAStationAddressTheBoardRefusesAnswersItsError()
        {
            SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver();
            // 200 is a station address the board refuses. The connect answers "3" and leaves no
            // connection.
            driver.Init(new SoftingDriverInfo { StationAddress = 200 });

            Assert.Equal("3", driver.Connect(new Dpv1DriverConnectRequest { DeviceAddress = "17" }).ErrorCode);
            Assert.False(driver.HasConnection);
        }

        [Fact]
        public void DisconnectReleasesTheDevice()
        {
            SoftingProfiUsbDriver driver = ConnectedDriver("15");

            // A successful disconnect answers an empty code, and later reads answer "0100" as if
            // the driver had never connected.
            Assert.Equal(string.Empty, driver.Disconnect(new DriverDisconnectRequest()).ErrorCode);
            Assert.Equal("0100", Read(driver).ErrorCode);
            Assert.False(driver.HasConnection);
        }

        /// <summary>
        /// Derives from neither read nor write request, so it exercises the unknown-type answer.
        /// </summary>
        private class OtherRequest : DriverTransactionRequest
        {
        }

        [Fact]
        public void TransactionBeforeConnectOrOfUnknownTypeAnswersError()
        {
            // A driver that was never initialised or connected answers "0100". A connected driver
            // given OtherRequest answers "7".
            Assert.Equal("0100", Read(new SoftingProfiUsbDriver()).ErrorCode);
            Assert.Equal("7", ConnectedDriver("16").PerformTransaction(new OtherRequest()).ErrorCode);
        }
    }
}
