/*
 * Drives s19FileUpgrade against the device stand-in, started in-process on a free loopback port,
 * with the sample files from examples/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using EasyModbus;
using fwupgrade;
using Xunit;

namespace fwupgrade.Tests
{
    public class UpgradeTests : IDisposable
    {
        private StandInDevice mDevice = new StandInDevice();
        private List<S19UpgradeStatus> mReports = new List<S19UpgradeStatus>();

        public UpgradeTests()
        {
            // With port 0, the test instances do not have to agree on a port. Upgrade reads the
            // port that was actually chosen from mDevice.Port.
            mDevice.Start(0);
        }

        public void Dispose()
        {
            mDevice.Stop();
        }

        private s19FileUpgrade Upgrade(string file, Stream stream = null, int port = 0)
        {
            s19FileUpgrade upgrade = new s19FileUpgrade(file, "127.0.0.1", (uint)(port == 0 ? mDevice.Port : port), 1, TFS_DEVICE_ADDRESS.IFE, stream);
            // Every status report ends up in mReports, which Reported and the assertions search.
            upgrade.SetCallback(val => mReports.Add((S19UpgradeStatus)val));
            return upgrade;
        }

        private bool Reported(S19UPGRADE_STATUS status, string message)
        {
            return mReports.Any(r => r.UpgradeStatus == status && r.ErrorMessage == message);
        }

        /// <summary>
        /// The sample with each line passed through edit, as a stream.
        /// </summary>
        private static Stream EditedSample(Func<string, string> edit)
        {
            // If edit returns null, that line is dropped. The lines that remain are joined again
            // with "\n".
            IEnumerable<string> lines = File.ReadAllLines("sample.s19").Select(edit).Where(l => l != null);
            return new MemoryStream(System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines)));
        }

        [Fact]
        public void S19UpgradeFromStreamReachesFullProgressAndSucceeds()
        {
            using (FileStream stream = File.OpenRead("sample.s19"))
            {
                Assert.Equal(S19UPGRADE_STATUS.S19UPGRADE_SUCCESS, Upgrade("sample.s19", stream).upgradefw());
            }
            Assert.Contains(mReports, r => r.PercentageCompleted == "100%");
            Assert.Contains(mReports, r => r.UpgradeStatus == S19UPGRADE_STATUS.S19UPGRADE_SUCCESS);
        }

        [Fact]
        public void DeviceVersionFailsWithoutFileAndReadsBackAfterPathUpgrade()
        {
            string version;
            bool sanity;
            Assert.False(Upgrade("sample.s19").GetDeviceFirmwareVersion(out version, out sanity));
            Assert.True(Reported(S19UPGRADE_STATUS.S19UPGRADE_FAILED, "Couldn't open the file."));

            Assert.Equal(S19UPGRADE_STATUS.S19UPGRADE_SUCCESS, Upgrade("sample.s19").upgradefw());
            Assert.True(Upgrade("sample.s19").GetDeviceFirmwareVersion(out version, out sanity));
            Assert.Equal("1.2.3", version);
            Assert.True(sanity);
        }

        [Fact]
        public void CmsUploadIsStoredUnderFwsAndItsPackageIsProcessed()
        {
            Assert.False(Upgrade("sample.cms").ProcessDeliveryPackage());

            Assert.Equal(S19UPGRADE_STATUS.S19UPGRADE_SUCCESS, Upgrade("sample.cms").upgradefw());
            Assert.Equal(File.ReadAllBytes("sample.cms"), mDevice.Files["/FWS/sample.cms"].Data.Values.ToArray());
            Assert.Contains(mReports, r => r.UpgradeStatus == S19UPGRADE_STATUS.S19UPGRADE_SUCCESS);

            mReports.Clear();
            Assert.True(Upgrade("sample.cms").ProcessDeliveryPackage());
            List<string> info = mReports.Select(r => r.ErrorMessage).ToList();
            int executing = info.IndexOf("Process delivery package status command is executing.");
            Assert.True(executing >= 0);
            Assert.True(info.IndexOf("Process delivery package status command successful.") > executing);

            // With 2, the polls after the first answer 2, and the run is expected to fail with
            // that code in its message.
            mDevice.PackageStatus = 2;
            Assert.False(Upgrade("sample.cms").ProcessDeliveryPackage());
            Assert.True(Reported(S19UPGRADE_STATUS.S19UPGRADE_FAILED, "Process delivery package status command failed. Status Code : 2"));
        }

        [Fact]
        public void UnsupportedExtensionFailsAndEverySubscriberHearsIt()
        {
            List<S19UpgradeStatus> second = new List<S19UpgradeStatus>();
            s19FileUpgrade upgrade = Upgrade("sample.txt");
            // A second subscriber is added. Both lists must receive the report, so SetCallback is
            // expected to add to the subscribers rather than replace them.
            upgrade.SetCallback(val => second.Add((S19UpgradeStatus)val));
            Assert.Equal(S19UPGRADE_STATUS.S19UPGRADE_FAILED, upgrade.upgradefw());
            Assert.True(Reported(S19UPGRADE_STATUS.S19UPGRADE_FAILED, "This file does not support."));
            Assert.Contains(second, r => r.ErrorMessage == "This file does not support.");
        }

        [Fact]
        public void FileVersionComesFromTheHeader()
        {
            Assert.Equal("1.2.3", Upgrade("sample.s19").Gets19FileVersion());
        }

        [Fact]
        public void CloseFileClosesAnOpenFileAndFailsWhenNothingListens()
        {
            // An empty file is planted so that the mode 20 open succeeds without an upload.
            mDevice.Files["/a.bin"] = new DeviceFile();
            ModbusClient client = new ModbusClient("127.0.0.1", mDevice.Port);
            client.Connect();
            client.WriteMultipleRegisters(7999, Commands.TFS_Open_Cmd("/a.bin", 20, TFS_DEVICE_ADDRESS.IFE));
            int fileId = client.ReadHoldingRegisters(8022, 1)[0];
            client.Disconnect();
            Assert.True(mDevice.IsOpen(fileId));

            Assert.True(Upgrade("sample.s19").CloseFile(fileId));
            Assert.False(mDevice.IsOpen(fileId));

            // This finds a free port and then stops listening on it, so the later connection finds
            // nothing there.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.False(Upgrade("sample.s19", null, port).CloseFile(fileId));
            Assert.True(Reported(S19UPGRADE_STATUS.S19UPGRADE_FAILED, "Couldn't establish connection with IP:127.0.0.1"));
        }

        [Fact]
        public void ResetTakesTheDeviceOutOfBootMode()
        {
            mDevice.BootMode = true;
            Upgrade("sample.s19").SendDeviceReset();
            Assert.False(mDevice.BootMode);
        }

        [Fact]
        public void AllFiveDeviceTypesAreListed()
        {
            // Equal also compares order, so the list must hold exactly these five in this order.
            Assert.Equal(new[] { TFS_DEVICE_ADDRESS.IFE, TFS_DEVICE_ADDRESS.IO1, TFS_DEVICE_ADDRESS.IO2, TFS_DEVICE_ADDRESS.FDM, TFS_DEVICE_ADDRESS.IFM },
                s19FileUpgrade.GetAllDeviceType());
        }

        /// <summary>
        /// A corrupted checksum, a block left without records and a header without the mapping key
        /// each stop the upgrade with their own message.
        /// </summary>
        [Theory]
        [InlineData("S1131000", true, "Invalid S19 record (format or checksum) at line 5.")]
        [InlineData("S2", false, "Mismatch found in S19 header and records.")]
        [InlineData("S0210000", false, "Parsing sddress mapping from the s19 file is failed.")]
        public void BadS19InputFailsTheUpgrade(string linePrefix, bool corrupt, string message)
        {
            // Each line that starts with linePrefix is either dropped or, when corrupt is true,
            // has its last two hex digits (the checksum) replaced by "00". The first row expects
            // that line to be the fifth.
            Stream stream = EditedSample(l => !l.StartsWith(linePrefix) ? l : (corrupt ? l.Substring(0, l.Length - 2) + "00" : null));
            Assert.Equal(S19UPGRADE_STATUS.S19UPGRADE_FAILED, Upgrade("sample.s19", stream).upgradefw());
            Assert.True(Reported(S19UPGRADE_STATUS.S19UPGRADE_FAILED, message));
        }
    }
}
