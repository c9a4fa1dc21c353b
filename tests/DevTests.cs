/*
 * Checks Dev's byte layout and status rules by building a Dev directly and setting its records by
 * hand, so each test shows the exact bytes behind a value. Most tests write a byte, read it
 * through a getter, set through a setter, then look at the byte again. The status test compares a
 * device with the loopback adapter and with an adapter that has no address at all.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Xunit;

namespace _09SE_CFG.Tests
{
    /// <summary>
    /// Dev's record rules and status, on records the tests set; nothing is sent.
    /// </summary>
    public class DevTests
    {
        /// <summary>
        /// A null owner and zeroed records of 30, 40 and 130 bytes at the given address, so each
        /// test sets only the bytes it looks at.
        /// </summary>
        static Dev dev(String ip)
        {
            Dev dev = new Dev(null);
            dev.m_ep = new IPEndPoint(IPAddress.Parse(ip), 30718);
            dev.m_rxAK = new byte[30];
            dev.m_rxRec0 = new byte[40];
            dev.m_rxRec4 = new byte[130];
            dev.m_ok = true;
            return dev;
        }

        [Fact]
        public void connectionMode_isTheLowNibbleAndNamedFromTheResources()
        {
            Dev d = dev("127.0.0.2");
            // 0xa5 has low nibble 5; setting mode 2 keeps the high nibble and gives 0xa2.
            d.m_rxRec0[32] = 0xa5;
            Assert.Equal(5, d.getRemoteConnection());
            Assert.Equal(Resource1.ConMode5, d.getRemoteConnectionStr());
            Assert.False(String.IsNullOrEmpty(d.getRemoteConnectionStr()));
            d.setRemoteConnection(2);
            Assert.Equal(0xa2, d.m_rxRec0[32]);
            // Low nibble 7 is past the six modes and reads as 0.
            d.m_rxRec0[32] = 0x07;
            Assert.Equal(0, d.getRemoteConnection());
        }

        [Fact]
        public void ports_areLittleEndian()
        {
            Dev d = dev("127.0.0.2");
            // Bytes 24 and 25 hold the port low byte first: 0x1001 = 4097.
            d.m_rxRec0[24] = 0x01;
            d.m_rxRec0[25] = 0x10;
            Assert.Equal("4097", d.getPort());
            // 10002 = 0x2712, stored as 0x12, 0x27 in bytes 26 and 27.
            Assert.True(d.setRemPort("10002"));
            Assert.Equal(new byte[] { 0x12, 0x27 }, d.m_rxRec0.Skip(26).Take(2));
            Assert.Equal("10002", d.getRemPort());
            Assert.False(d.setPort(""));
        }

        [Fact]
        public void stopBits_areBitsSixAndSeven()
        {
            Dev d = dev("127.0.0.2");
            // 0x4c has bits 7 and 6 = 01, meaning one stop bit; setting 2 stop bits makes them 11,
            // giving 0xcc.
            d.m_rxRec0[20] = 0x4c;
            Assert.Equal("1", d.getStoppBit());
            Assert.True(d.setStoppBit("2"));
            Assert.Equal(0xcc, d.m_rxRec0[20]);
            Assert.Equal("2", d.getStoppBit());
            // Bits 10 read as "?", and 3 stop bits are refused.
            d.m_rxRec0[20] = 0x80;
            Assert.Equal("?", d.getStoppBit());
            Assert.False(d.setStoppBit("3"));
        }

        [Fact]
        public void baud_isAnIndexIntoTheTable()
        {
            Dev d = dev("127.0.0.2");
            // Byte 21 is an index into the baud table: 8 is 115200 and 921600 is 12; index 13
            // reads as "?".
            d.m_rxRec0[21] = 8;
            Assert.Equal("115200", d.getBaudrate());
            Assert.True(d.setBaud("921600"));
            Assert.Equal(12, d.m_rxRec0[21]);
            d.m_rxRec0[21] = 13;
            Assert.Equal("?", d.getBaudrate());
            Assert.False(d.setBaud("1234"));
        }

        [Fact]
        public void subnet_isBuiltFromHostBits()
        {
            Dev d = dev("127.0.0.2");
            d.m_rxRec0[10] = 8;
            Assert.Equal("255.255.255.0", d.getSubnet());
            Assert.False(d.setSubnetBits(0));
            Assert.False(d.setSubnetBits(25));
            Assert.True(d.setSubnetBits(24));
            Assert.Equal("255.0.0.0", d.getSubnet());
        }

        [Fact]
        public void description_isPaddedAndCut()
        {
            Dev d = dev("127.0.0.2");
            // 100 characters are cut to 93; a shorter text is padded with spaces up to the last
            // byte of record 4 and read back without them.
            Assert.True(d.setDescr(new String('x', 100)));
            Assert.Equal(93, d.getDescr().Length);
            Assert.True(d.setDescr("Line 2"));
            Assert.Equal((byte)' ', d.m_rxRec4[129]);
            Assert.Equal("Line 2", d.getDescr());
        }

        [Fact]
        public void addresses_goIntoRecord0OrNewIP()
        {
            Dev d = dev("127.0.0.2");
            // 300 is not a valid octet; with record 0 the address goes into bytes 4 to 7, without
            // it into m_newIP.
            Assert.False(d.setIPString("300.1.1.1"));
            Assert.True(d.setIPString("127.0.0.9"));
            Assert.Equal(new byte[] { 127, 0, 0, 9 }, d.m_rxRec0.Skip(4).Take(4));
            d.m_rxRec0 = null;
            Assert.True(d.setIPString("127.0.0.10"));
            Assert.Equal(new byte[] { 127, 0, 0, 10 }, d.m_newIP);
            Assert.False(d.setRemIPString("127.0.0.1"));
        }

        [Fact]
        public void status_comparesTheDeviceWithTheAdapter()
        {
            // Throws if the machine has no loopback adapter.
            NetworkInterface lo = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            Dev d = dev("127.0.0.2");
            d.m_rxRec0[10] = 24;
            Assert.Equal(Resource1.OK, d.getStatus(lo));
            d = dev("127.1.0.2");
            d.m_rxRec0[10] = 8;
            Assert.Equal(Resource1.SubnetNotOK, d.getStatus(lo));
            // With no reply and no record 0 the address is reported.
            d.m_rxAK = null;
            d.m_rxRec0 = null;
            Assert.Equal(Resource1.IPnotOK, d.getStatus(lo));
            Assert.Equal(Resource1.READERROR, d.getStatus(new NoAddressInterface()));
        }

        [Fact]
        public void assembly_carriesVendorAndCopyright()
        {
            Assembly program = typeof(devcount).Assembly;
            // Reads back the attributes that Program.cs sets from Vendor.
            Assert.Equal(Vendor.ProductVendor, program.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
            Assert.Equal(Vendor.CopyRight, program.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
        }

        /// <summary>
        /// An adapter without any address, the only case in which a missing record reads as an error.
        /// </summary>
        class NoAddressInterface : NetworkInterface
        {
            public override IPInterfaceProperties GetIPProperties()
            {
                return new NoAddressProperties();
            }
        }
        /// <summary>
        /// Adds nothing, so the collection is empty.
        /// </summary>
        class NoAddresses : UnicastIPAddressInformationCollection
        {
        }
        class NoAddressProperties : IPInterfaceProperties
        {
            /// <summary>
            /// Only the unicast list has a value, an empty one; the other members are null, false
            /// or empty.
            /// </summary>
            public override UnicastIPAddressInformationCollection UnicastAddresses => new NoAddresses();
            public override bool IsDnsEnabled => false;
            public override bool IsDynamicDnsEnabled => false;
            public override String DnsSuffix => "";
            public override MulticastIPAddressInformationCollection MulticastAddresses => null;
            public override IPAddressInformationCollection AnycastAddresses => null;
            public override IPAddressCollection DnsAddresses => null;
            public override GatewayIPAddressInformationCollection GatewayAddresses => null;
            public override IPAddressCollection DhcpServerAddresses => null;
            public override IPAddressCollection WinsServersAddresses => null;
            public override IPv4InterfaceProperties GetIPv4Properties() => null;
            public override IPv6InterfaceProperties GetIPv6Properties() => null;
        }
    }
}
