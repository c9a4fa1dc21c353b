/*
 * Runs search and writes end to end over the loopback adapter against the devices that
 * StandIn.start brings up. xUnit creates a new instance for each test, so every test starts fresh
 * devices and a new devcount window, and Dispose stops them and closes any socket a search left
 * open. Each write test changes a Dev, calls writeConfig, then searches again so that the values
 * are read back from the device rather than from the records held in memory.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using DeviceStandIn;
using Xunit;

namespace _09SE_CFG.Tests
{
    /// <summary>
    /// Search and writes on the loopback adapter, against the device stand-in from stubs/, which
    /// each test starts afresh: 02-00-00-00-01-01 not set up, -02 at 127.0.0.2, -03 at 127.0.0.3.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Started before devcount is built, so the devices are answering before any search.
        /// </summary>
        StandIn m_standIn = StandIn.start();
        devcount m_main = new devcount();
        NetworkInterface m_lo = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);

        public void Dispose()
        {
            m_standIn.stop();
            // m_soc is only set by a search, so tests that never search leave it null.
            if (m_main.m_soc != null)
                m_main.m_soc.Close();
        }

        [Fact]
        public void start_listsTheAdaptersWithIPv4()
        {
            Assert.Contains(m_lo.Id, m_main.m_nifs.Select(n => n.Id));
            // Every listed adapter must have an IPv4 address, as the constructor only adds those.
            Assert.All(m_main.m_nifs, n => Assert.True(devcount.findFirstIPV4Idx(n) >= 0));
        }

        [Fact]
        public void search_readsEveryDeviceSortedByMac()
        {
            m_main.search(m_lo);
            Assert.Equal(new[] { "02-00-00-00-01-01", "02-00-00-00-01-02", "02-00-00-00-01-03" }, m_main.m_devs.Select(d => d.getMacString()));
            // The device that is not set up answers the search, but its record 0 cannot be read.
            Assert.Null(m_main.m_devs[0].m_rxRec0);
            Dev dev = m_main.m_devs[1];
            Assert.Equal("127.0.0.2", dev.getIPString());
            Assert.Equal("X6", dev.getType());
            Assert.Equal("6.10.02", dev.getVersion());
            Assert.Equal(Resource1.OK, dev.getStatus(m_lo));
            Assert.Equal("Line 1 packing", dev.getDescr());
            dev = m_main.m_devs[2];
            Assert.Equal("5.10", dev.getVersion());
            Assert.Equal(Resource1.OK, dev.getStatus(m_lo));
            Assert.Equal("10002", dev.getPort());
            Assert.Equal("115200", dev.getBaudrate());
            Assert.Equal(Resource1.ConMode5, dev.getRemoteConnectionStr());
        }

        [Fact]
        public void write_settingsAreReadBack()
        {
            m_main.search(m_lo);
            Dev dev = m_main.m_devs[2];
            // && stops at the first refused setter, so the assertion fails if any of them refuses
            // its value.
            Assert.True(dev.setPort("4001") && dev.setBaud("9600") && dev.setStoppBit("2") && dev.setRemIPString("127.0.0.7")
                && dev.setRemPort("5000") && dev.setDescr("Changed") && dev.setDefaultGW("127.0.0.8") && dev.setSubnetBits(16));
            dev.setRemoteConnection(4);
            Assert.True(dev.writeConfig(m_lo, new Fortschritt(), true));
            // A fresh search replaces the Dev objects, so the values checked come from the device.
            m_main.search(m_lo);
            dev = m_main.m_devs[2];
            Assert.Equal(new[] { "4001", "9600", "2", "127.0.0.7", "5000", "Changed", "127.0.0.8", "255.255.0.0", Resource1.ConMode4 },
                new[] { dev.getPort(), dev.getBaudrate(), dev.getStoppBit(), dev.getRemIP(), dev.getRemPort(), dev.getDescr(), dev.getDefaultGW(), dev.getSubnet(), dev.getRemoteConnectionStr() });
        }

        [Fact]
        public void write_sendsNothingWhenRecord4WasNotRead()
        {
            m_main.search(m_lo);
            Dev dev = m_main.m_devs[2];
            // As after readConfig timed out on record 4.
            dev.m_rxRec4 = null;
            Assert.True(dev.setPort("4001"));
            dev.setMac(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x01, 0x09 });
            // With record 4 missing, writeConfig returns false, and a new search still finds port
            // 10002, so the new port was not written.
            Assert.False(dev.writeConfig(m_lo, new Fortschritt(), true));
            m_main.search(m_lo);
            Assert.Equal("10002", m_main.m_devs[2].getPort());
        }

        [Fact]
        public void write_newIPAndMacAreFoundAfterTheReboot()
        {
            m_main.search(m_lo);
            Dev dev = m_main.m_devs[1];
            Assert.True(dev.setIPString("127.0.0.9"));
            dev.setMac(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x01, 0x09 });
            Assert.True(dev.writeConfig(m_lo, new Fortschritt(), true));
            m_main.search(m_lo);
            // Sorting by MAC puts -09 after -03, so the changed device is now last.
            dev = m_main.m_devs[2];
            Assert.Equal("02-00-00-00-01-09", dev.getMacString());
            Assert.Equal("127.0.0.9", dev.getIPString());
            Assert.True(dev.m_ok);
        }

        [Fact]
        public void writeIP_setsUpADeviceWhoseRecordsCannotBeRead()
        {
            m_main.search(m_lo);
            // The first device has no record 0, so only its address can be set.
            Dev dev = m_main.m_devs[0];
            Assert.True(dev.setIPString("127.0.0.10"));
            Assert.True(dev.writeConfig(m_lo, new Fortschritt(), true));
            // Checked without a new search: the Dev itself reports the new address and an OK
            // status.
            Assert.Equal("127.0.0.10", dev.getIPString());
            Assert.Equal(Resource1.OK, dev.getStatus(m_lo));
        }
    }
}
