/*
 * Checks where bus settings come from when Init gets a bare DriverInfo instead of
 * SoftingDriverInfo. The product directory is named by the TOP value under
 * HKLM\SOFTWARE\WELBETOR\FM\Common, and its CommConfig.dat holds key=value lines. Each test saves
 * these or leaves them absent, connects to its own device address, and checks the reported max
 * data length. xUnit creates a class instance per test and calls Dispose after each one, so every
 * test starts without the key or file.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Welbetor.CommDriver.DataTypes;
using Welbetor.Softing.ProfiUsb.Driver;
using Xunit;

namespace Welbetor.Softing.ProfiUsb.Driver.Tests
{
    // These tests share the machine's product key, so they stay in one class and never run beside each other.
    public class DriverSettingsTests : IDisposable
    {
        private const string KEY_PATH = @"SOFTWARE\WELBETOR\FM\Common";
        private readonly string mTop = Path.Combine(Path.GetTempPath(), "welbetor-fm");

        // The driver's Windows path: under Mono a single file name
        private string CommConfigPath
        {
            get { return string.Format(@"{0}\Config\PROFIBUS\CommConfig.dat", mTop); }
        }

        public void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw when the key is missing, so tests that
            // saved nothing still clean up.
            Registry.LocalMachine.DeleteSubKeyTree(KEY_PATH, false);
            File.Delete(CommConfigPath);
        }

        private void SaveProductSettings(string commConfig)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY_PATH))
            {
                // TOP names the product directory, so the config file is expected under mTop.
                key.SetValue("TOP", mTop);
            }
            File.WriteAllText(CommConfigPath, commConfig);
        }

        private static DriverConnectResponse Connect(string deviceAddress)
        {
            SoftingProfiUsbDriver driver = new SoftingProfiUsbDriver();
            // A bare DriverInfo carries no bus settings, so the connect has to take them from the
            // saved product settings or from defaults.
            driver.Init(new DriverInfo());
            return driver.Connect(new Dpv1DriverConnectRequest { DeviceAddress = deviceAddress });
        }

        [Fact]
        public void ConnectTakesTheProductSettings()
        {
            // A valid file with data_buffer_length=64 is expected to yield MaxDataLen 64 instead
            // of the default 240.
            SaveProductSettings("stationaddress=2\r\ndata_buffer_length=64\r\n");

            Dpv1DriverConnectResponse response = (Dpv1DriverConnectResponse)Connect("30");

            Assert.Equal(string.Empty, response.ErrorCode);
            Assert.Equal(64, response.MaxDataLen);
        }

        [Fact]
        public void ConnectFallsBackToTheDefaultSettingsWhenTheProductsCannotBeParsed()
        {
            // "fast" is not a number, so the whole file is expected to be discarded, including its
            // valid data_buffer_length=64 line. MaxDataLen therefore stays at the default 240.
            SaveProductSettings("data_buffer_length=64\r\nslottime=fast\r\n");

            Dpv1DriverConnectResponse response = (Dpv1DriverConnectResponse)Connect("31");

            Assert.Equal(string.Empty, response.ErrorCode);
            Assert.Equal(240, response.MaxDataLen);
        }

        [Fact]
        public void ConnectWithoutProductSettingsTakesTheDefaultSettings()
        {
            // No key or file exists here, because Dispose removed them after any earlier test.
            Dpv1DriverConnectResponse response = (Dpv1DriverConnectResponse)Connect("32");

            Assert.Equal(string.Empty, response.ErrorCode);
            Assert.Equal(240, response.MaxDataLen);
        }
    }
}
