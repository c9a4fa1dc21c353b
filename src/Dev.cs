/*
 * Models one device on the network and holds the raw configuration records it returns over UDP.
 * Its getters and setters read and patch fixed byte offsets in those records. readConfig fills the
 * records by sending four-byte requests through the socket shared via m_main and keeps the
 * replies. The setters edit those arrays in place, and writeConfig sends records 0 and 4 back
 * after stamping their headers. When only the discovery reply is known, writeIP instead broadcasts
 * an address-setup packet built from m_newIP; after either write the endpoint moves to the new
 * address and, if asked, waitForReboot polls until the device answers again before re-reading.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace _09SE_CFG
{
    /// <summary>
    /// Instances sort by the hyphenated MAC text from getMacString, so CompareTo needs m_rxAK
    /// loaded on both sides.
    /// </summary>
    public class Dev : IComparable
    {
        /// <summary>
        /// Target of every unicast request; the constructor does not set it, and writeConfig and
        /// writeIP replace it with the new address on port 30718.
        /// </summary>
        public EndPoint m_ep;
        /// <summary>
        /// Reply to record 246: bytes 6 and 7 feed the version getters, bytes 8 and 9 the type
        /// text, and bytes 24 to 29 the MAC.
        /// </summary>
        public byte[] m_rxAK;
        public byte[] m_rxVersion;
        /// <summary>
        /// Reply to record 248, edited in place: 4-7 address, 10 count of zero mask bits, 16-19
        /// gateway, 20 stop-bit field in bits 6-7, 21 baud code, 24-25 and 26-27 little-endian
        /// ports, 28-31 remote address, 32 connection mode in the low nibble.
        /// </summary>
        public byte[] m_rxRec0;
        /// <summary>
        /// Reply to record 228; bytes 8-13 take a MAC and the bytes from 37 to the end hold the
        /// space-padded description.
        /// </summary>
        public byte[] m_rxRec4;
        /// <summary>
        /// Address used by writeIP; setIPString fills it only while m_rxRec0 is null.
        /// </summary>
        public byte[] m_newIP = new byte[4];
        /// <summary>
        /// The position in this table is the baud code kept in m_rxRec0[21], so reordering it
        /// changes which rate each stored code means; for example code 8 is 115200.
        /// </summary>
        public static int[] lantronixBaud = {38400, 19200, 9600, 4800, 2400, 1200, 600, 300, 115200, 57600, 230400, 460800, 921600 };
        /// <summary>
        /// True only after readConfig obtained every record it asks for; readConfig clears it
        /// first, and the gateway, subnet and remote-address getters show ? while it is false.
        /// </summary>
        public bool m_ok;
        devcount m_main;
        /// <summary>
        /// main supplies the shared socket m_soc and emptySoc, used before each exchange.
        /// </summary>
        public Dev(devcount main)
        {
            m_main = main;
        }
        /// <summary>
        /// A failed cast or a missing m_rxAK is reported in a message box and then treated as
        /// equal.
        /// </summary>
        public int CompareTo(Object obj)
        {
            try
            {
                return getMacString().CompareTo(((Dev)obj).getMacString());
            }
            catch
            {
                MessageBox.Show("Internal ERROR 1");
            }
            return 0;
        }
        public String getIPString()
        {
            // Any address whose first octet is 169 is shown as 0.0.0.0.
            if(((IPEndPoint)m_ep).Address.GetAddressBytes()[0] == 169)
                return "0.0.0.0";
            else
            {
                String s = m_ep.ToString();
                s = s.Substring(0, s.IndexOf(':'));
                return s;
            }
        }
        public bool setIPString(String ips)
        {
            IPAddress newIPAddress;
            // Unparsable text is rejected before anything is changed.
            if (!IPAddress.TryParse(ips, out newIPAddress))
                return false;
            try
            {
                IPAddress ipAddress = IPAddress.Parse(ips);
                // With record 0 loaded, the address goes into bytes 4-7 for writeConfig; otherwise
                // it is kept in m_newIP for writeIP.
                if (m_rxRec0 != null)
                {
                    m_rxRec0[4] = ipAddress.GetAddressBytes()[0];
                    m_rxRec0[5] = ipAddress.GetAddressBytes()[1];
                    m_rxRec0[6] = ipAddress.GetAddressBytes()[2];
                    m_rxRec0[7] = ipAddress.GetAddressBytes()[3];
                }
                else
                {
                    m_newIP[0] = ipAddress.GetAddressBytes()[0];
                    m_newIP[1] = ipAddress.GetAddressBytes()[1];
                    m_newIP[2] = ipAddress.GetAddressBytes()[2];
                    m_newIP[3] = ipAddress.GetAddressBytes()[3];
                }
                return true;
            }
            catch
            {
            }
            return false;

        }
        public bool setRemIPString(String ips)
        {
            IPAddress newIPAddress;
            if (!IPAddress.TryParse(ips, out newIPAddress))
                return false;

            try
            {
                IPAddress ipAddress = IPAddress.Parse(ips);
                // Bytes 28-31; if record 0 was never read, the write throws into the catch and the
                // method returns false.
                m_rxRec0[28] = ipAddress.GetAddressBytes()[0];
                m_rxRec0[29] = ipAddress.GetAddressBytes()[1];
                m_rxRec0[30] = ipAddress.GetAddressBytes()[2];
                m_rxRec0[31] = ipAddress.GetAddressBytes()[3];
                return true;
            }
            catch
            {
            }
            return false;

        }
        public int getRemoteConnection()
        {
            if(m_rxRec0 == null)
                return 0;
            // The low nibble is the mode; values 6 to 15 read as 0, and 0 is also returned when
            // there is no record.
            int retval = m_rxRec0[32] & 0x0f;
            if(retval > 5)
                retval = 0;
            return retval;
        }
        public void setRemoteConnection(int value)
        {
            // Keeps the high nibble and stores only the low four bits of value.
            m_rxRec0[32] = (byte)((m_rxRec0[32] & 0xf0) |  (value & 0x0f));
        }
        public String getRemoteConnectionStr()
        {
            int i = getRemoteConnection();
            // Maps to the ConMode0 to ConMode5 texts; getRemoteConnection yields only 0 to 5, so
            // the empty default is not reached through it.
            switch (i)
            {
                case 0:
                    {
                        return Resource1.ConMode0;
                    }
                case 1:
                    {
                        return Resource1.ConMode1;
                    }
                case 2:
                    {
                        return Resource1.ConMode2;
                    }
                case 3:
                    {
                        return Resource1.ConMode3;
                    }
                case 4:
                    {
                        return Resource1.ConMode4;
                    }
                case 5:
                    {
                        return Resource1.ConMode5;
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        public String getPort()
        {
            if (m_rxRec0 == null)
                return "";
            // Little-endian: byte 25 is high and byte 24 low, e.g. 39 and 17 give 39*256+17 =
            // 10001.
            return "" + (m_rxRec0[25] * 256 + m_rxRec0[24]);
        }

        public bool setPort(String port)
        {
            try
            {
                int i = int.Parse(port);
                // For 0 to 65535 this is the inverse of getPort; a parse error or a missing record
                // ends in the catch and returns false.
                m_rxRec0[25] = (byte)(i / 256);
                m_rxRec0[24] = (byte)(i % 256);
                return true;
            }
            catch
            {
            }
            return false;

        }
        public String getBaudrate()
        {
            if (m_rxRec0 == null)
                return "";
            // Byte 21 indexes lantronixBaud; codes past the end of the table show as ?.
            int i = m_rxRec0[21];
            if(i < lantronixBaud.Length)
                return "" + lantronixBaud[i];
            else
                return "?";
        }
        public bool setBaud(String baud)
        {
            try
            {
                int b = int.Parse(baud);
                // Linear search for the exact rate; a rate not in the table returns false and
                // leaves the record unchanged.
                for (int i = 0; i < lantronixBaud.Length; i++)
                {
                    if (lantronixBaud[i] == b)
                    {
                        m_rxRec0[21] = (byte)i;
                        return true;
                    }
                }
            }
            catch {
                MessageBox.Show("Internal ERROR 2");
            }
            return false;
        }
        public String getDefaultGW()
        {
            if (m_rxRec0 == null)
                return "";
            if(m_ok)
            {
                // Gateway is bytes 16-19 in dotted order.
                String s =  "" + m_rxRec0[16];
                s += "." + m_rxRec0[17];
                s += "." + m_rxRec0[18];
                s += "." + m_rxRec0[19];
                return s;
            }
            return "?";
        }
        public bool setDefaultGW(String ips)
        {
            IPAddress newIPAddress;
            if (!IPAddress.TryParse(ips, out newIPAddress))
                return false;
            try
            {
                IPAddress ipAddress = IPAddress.Parse(ips);
                m_rxRec0[16] = ipAddress.GetAddressBytes()[0];
                m_rxRec0[17] = ipAddress.GetAddressBytes()[1];
                m_rxRec0[18] = ipAddress.GetAddressBytes()[2];
                m_rxRec0[19] = ipAddress.GetAddressBytes()[3];
                return true;
            }
            catch
            {
                MessageBox.Show("Internal ERROR 3");
            }
            return false;

        }
        public String getRemIP()
        {
            if (m_rxRec0 == null)
                return "";
            if (m_ok)
            {
                String s = "" + m_rxRec0[28];
                s += "." + m_rxRec0[29];
                s += "." + m_rxRec0[30];
                s += "." + m_rxRec0[31];
                return s;
            }
            return "?";
        }
        public String getRemPort()
        {
            if (m_rxRec0 == null)
                return "";
            // Same little-endian layout as getPort, at bytes 26 and 27.
            return "" + (m_rxRec0[27] * 256 + m_rxRec0[26]);
        }
        public bool setRemPort(String port)
        {
            try
            {
                int i = int.Parse(port);
                m_rxRec0[27] = (byte)(i / 256);
                m_rxRec0[26] = (byte)(i % 256);
                return true;
            }
            catch
            {
                MessageBox.Show("Internal ERROR 4");
            }
            return false;

        }

        public String getStoppBit()
        {
            if (m_rxRec0 == null)
                return "";
            // Only bits 6-7 matter: 0x40 gives 4 and reads 1, 0xC0 gives 0xC and reads 2, while
            // 0x00 and 0x80 read ?.
            int i = (m_rxRec0[20] & 0xC0) >> 4;
            if (i == 4) return "1";
            if (i == 0xC) return "2";
            return "?";
        }

        public bool setStoppBit(String stoppBit)
        {
            try
            {
                // Text other than 1 or 2 returns false without touching the record.
                if (stoppBit.CompareTo("1") == 0)
                {
                    // Clears bits 6-7, then sets the pattern getStoppBit reads back as 1; the
                    // lower six bits stay as they were.
                    m_rxRec0[20] &= 0x3F;
                    m_rxRec0[20] |= 0x40;
                    return true;
                }
                else if (stoppBit.CompareTo("2") == 0)
                {
                    m_rxRec0[20] &= 0x3F;
                    m_rxRec0[20] |= 0xC0;
                    return true;
                }
            }
            catch
            {
                MessageBox.Show("Internal ERROR 5");
            }
            return false;
        }

        public String getSubnet()
        {
            if (m_rxRec0 == null)
                return "";
            if (m_ok)
            {
                int i = m_rxRec0[10];
                // Byte 10 counts zero bits at the bottom of the mask: 8 gives 0xFFFFFF00, whose
                // bytes are taken low first and prefixed, giving 255.255.255.0.
                UInt64 m = 0xfffffffful << i;
                String s = "" + (m % 256);
                m = m >> 8;
                s = "" + (m % 256) + "." + s;
                m = m >> 8;
                s = "" + (m % 256) + "." + s;
                m = m >> 8;
                s = "" + (m % 256) + "." + s;
                return s;
            }
            return "?";
        }

        public bool setSubnetBits(int bits)
        {
            if (bits <= 24 && bits > 0)
            {
                m_rxRec0[10] = (byte)bits;
                return true;
            }
            return false;
        }

        public int getSubnetBits()
        {
            if (m_rxRec0 == null)
                return 0;
            return m_rxRec0[10];

        }
        public String getMacString()
        {
            String s;
            // The MAC is at bytes 24-29 of the discovery reply and is formatted as uppercase hex
            // pairs joined by hyphens.
            int i = 24;
            s = m_rxAK[i].ToString("X2");
            s += "-" + m_rxAK[i + 1].ToString("X2");
            s += "-" + m_rxAK[i + 2].ToString("X2");
            s += "-" + m_rxAK[i + 3].ToString("X2");
            s += "-" + m_rxAK[i + 4].ToString("X2");
            s += "-" + m_rxAK[i + 5].ToString("X2");
            return s;
        }
        public void setMac(byte[] mac)
        {
            // Does nothing until record 4 is read; mac needs at least six bytes, which go to
            // offsets 8-13.
            if (m_rxRec4 == null)
                return;
            m_rxRec4[8] = mac[0];
            m_rxRec4[9] = mac[1];
            m_rxRec4[10] = mac[2];
            m_rxRec4[11] = mac[3];
            m_rxRec4[12] = mac[4];
            m_rxRec4[13] = mac[5];
        }


        /// <summary>
        /// Sends the request 00 00 00 record to m_ep and returns an exact-length copy of the first
        /// datagram received within 500 ms, or null on timeout or receive error.
        /// </summary>
        public byte[] readRecord(NetworkInterface nif, byte record)
        {
            byte[] txbuffer = new byte[4];
            int idx = devcount.findFirstIPV4Idx(nif);
            IPAddress ipAddress = nif.GetIPProperties().UnicastAddresses[idx].Address;

            
            // Blocking with a timeout makes ReceiveFrom throw after 500 ms instead of waiting
            // indefinitely.
            m_main.m_soc.ReceiveTimeout = 500;
            m_main.m_soc.Blocking = true;
    
            txbuffer[0] = 0x00;
            txbuffer[1] = 0x00;
            txbuffer[2] = 0x00;
            txbuffer[3] = record;
            
            // Runs on the shared socket before the request goes out, so it cannot consume this
            // request's reply.
            m_main.emptySoc();

            // SendTo is outside the try, so a send failure propagates to the caller; readConfig
            // and waitForReboot catch it.
            m_main.m_soc.SendTo(txbuffer, m_ep);

            byte[] recbuffer = new byte[2000];
            byte[] retval = null;

            int rxlen = 0;
            try
            {
                EndPoint oldEP = new IPEndPoint(0, 0);
                rxlen = m_main.m_soc.ReceiveFrom(recbuffer, ref oldEP);

                if (rxlen > 0)
                {
                    // The copy is exactly rxlen long, so callers can use Length as the record
                    // size, as getDescr does.
                    retval = new byte[rxlen];
                    for (int i = 0; i < rxlen; i++)
                        retval[i] = recbuffer[i];
                }
            }
            catch
            {
                return null;
            }

            return retval;
        }
        public bool readConfig(NetworkInterface nif)
        {
            try
            {
                // Cleared first so that a partial read leaves the object marked incomplete even
                // though some arrays were already replaced.
                m_ok = false;
                // A present discovery reply is reused; waitForReboot clears it, so a read after a
                // write fetches it fresh.
                if (m_rxAK == null)
                    m_rxAK = readRecord(nif, 246);
                if (m_rxAK == null)
                    return false;
                m_rxRec0 = readRecord(nif, 248);
                if (m_rxRec0 == null)
                    return false;
                m_rxRec4 = readRecord(nif, 228);
                if (m_rxRec4 == null)
                    return false;
                // When byte 7 is 6 or more, the separate version record 244 is also read;
                // otherwise m_rxVersion is cleared and getVersion falls back to bytes 6-7.
                if (m_rxAK[7] >= 6)
                {
                    m_rxVersion = readRecord(nif, 244);
                    if (m_rxVersion == null)
                        return false;
                }
                else
                    m_rxVersion = null;
                m_ok = true;
                return true;
            }
            catch
            {
            }
            return false;

        }
        public String getDescr()
        {
            if (!m_ok)
                return "";
            String s = "";
            // Each byte from offset 37 to the end becomes one char, and the padding is trimmed.
            for (int i = 37; i < m_rxRec4.Length; i++)
             s+=(char)m_rxRec4[i];
            s = s.Trim();
            return s;
        }
        public bool setDescr(string descr)
        {
            if (m_rxRec4 != null)
            {
                string newDescr = descr;
                // At most 93 characters are stored, starting at offset 37.
                if (newDescr.Length > 93)
                    newDescr = newDescr.Substring(0, 93);

                int idx = 0;
                // Blanks the whole field first so a shorter text leaves no tail of the old one.
                for (int i = 37; i < m_rxRec4.Length; i++)
                    m_rxRec4[i] = (byte)' ';

                foreach (char ch in newDescr)
                    m_rxRec4[37 + idx++] = (byte)ch;
                return true;
            }
            return false;
        }
        public String getVersion()
        {
            if (m_rxAK == null)
                return "";
            String retval = "";
            // Builds major.minor in hex from byte 7 and byte 6: byte 7 = 5 and byte 6 = 0x12 give
            // 12, then .12, then 5.12, and a zero byte prints as 00.
            for (int i = 0; i < 2; i++)
            {
                if (m_rxAK[6 + i] == 0)
                    retval = "00" + retval;
                else
                    retval = m_rxAK[6 + i].ToString("X") + retval;
                if (i < 1)
                    retval = "." + retval;
            }

            // From 6 upward, except 0xff, a loaded version record replaces that text with seven
            // characters from its offsets 16-22.
            if (m_rxAK[7] >= 6 && m_rxAK[7] != 0xff && m_rxVersion != null)
            {
                retval = "";
                for (int i = 0; i <= 6; i++)
                    retval += (char)m_rxVersion[16 + i];
            }
            return retval;
        }

        public int GetMajorVersion()
        {
            // 0xff is reported as 0.
            if (m_rxAK != null && m_rxAK[7] != 0xff)
                return m_rxAK[7];
            return 0;
        }

        public int GetMinorVersion()
        {
            if (m_rxAK != null)
                return m_rxAK[6];
            return 0;
        }

        public String getType()
        {
            if (m_rxAK == null)
                return "";
            String retval = "";
            for (int i = 0; i < 2; i++)
            {
                // Type is the two characters at bytes 8 and 9.
                retval += (char)m_rxAK[8 + i];
            }
            return retval;
        }
        /// <summary>
        /// Builds flags: 8 when any record is missing, 1 when an interface address shares the
        /// device's network, 2 when the networks and masks both differ, and 4 when the networks
        /// differ under the same mask or record 0 is absent; several addresses can set several
        /// bits.
        /// </summary>
        public int getStatusInt(NetworkInterface nif)
        {
            int retval = 0;
            if (m_rxAK == null)
                retval = 8;
            else if (m_rxAK[7] >= 6 && m_rxAK[7] != 0xff && m_rxVersion == null)
                retval = 8;

            if (m_rxRec0 == null)
                retval = 8;
            if (m_rxRec4 == null)
                retval = 8;

            // Checks every interface address that devcount.checkIPV4Address accepts, comparing the
            // interface network under its own mask with the device network under the device's
            // mask.
            for (int i = 0; i < nif.GetIPProperties().UnicastAddresses.Count; i++)
            {
                if (devcount.checkIPV4Address(nif.GetIPProperties().UnicastAddresses[i].Address))
                {
                    IPAddress ip = nif.GetIPProperties().UnicastAddresses[i].Address;
                    IPAddress mask = nif.GetIPProperties().UnicastAddresses[i].IPv4Mask;
                    if (m_rxRec0 != null)
                    {
                        int bits = m_rxRec0[10];
                        // Cut to 32 bits so it can equal the interface mask; 8 zero bits give
                        // 0xFFFFFF00.
                        UInt64 m = (0xfffffffful << bits) & 0xffffffff;
                        UInt64 ip1 = ((((((((UInt64)ip.GetAddressBytes()[0]) << 8) + ip.GetAddressBytes()[1]) << 8) + ip.GetAddressBytes()[2]) << 8) + ip.GetAddressBytes()[3]);
                        UInt64 msk = ((((((((UInt64)mask.GetAddressBytes()[0]) << 8) + mask.GetAddressBytes()[1]) << 8) + mask.GetAddressBytes()[2]) << 8) + mask.GetAddressBytes()[3]);
                        UInt64 ip2 = ((((((((UInt64)((IPEndPoint)m_ep).Address.GetAddressBytes()[0]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[1]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[2]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[3]);
                        UInt64 nip1 = ip1 & msk;
                        UInt64 nip2 = ip2 & m;
                        if (nip1 == nip2)
                        {
                            retval |= 1;
                        }
                        else if (m != msk)
                        {
                            retval |= 2;
                        }
                        else
                        {
                            retval |= 4;
                        }
                    }
                    else
                        retval |= 4;
                }
            }
            // Exactly 12 means records are missing and no network matched; if the discovery reply
            // exists, the device address is retested under the interface mask, and a match turns
            // the result into 2 + 8.
            if (retval == (4 + 8) && m_rxAK != null)
            {
                for (int i = 0; i < nif.GetIPProperties().UnicastAddresses.Count; i++)
                {
                    if (devcount.checkIPV4Address(nif.GetIPProperties().UnicastAddresses[i].Address))
                    {
                        IPAddress ip = nif.GetIPProperties().UnicastAddresses[i].Address;
                        IPAddress mask = nif.GetIPProperties().UnicastAddresses[i].IPv4Mask;

                        UInt64 ip1 = ((((((((UInt64)ip.GetAddressBytes()[0]) << 8) + ip.GetAddressBytes()[1]) << 8) + ip.GetAddressBytes()[2]) << 8) + ip.GetAddressBytes()[3]);
                        UInt64 msk = ((((((((UInt64)mask.GetAddressBytes()[0]) << 8) + mask.GetAddressBytes()[1]) << 8) + mask.GetAddressBytes()[2]) << 8) + mask.GetAddressBytes()[3]);
                        UInt64 ip2 = ((((((((UInt64)((IPEndPoint)m_ep).Address.GetAddressBytes()[0]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[1]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[2]) << 8) + ((IPEndPoint)m_ep).Address.GetAddressBytes()[3]);
                        UInt64 nip1 = ip1 & msk;
                        UInt64 nip2 = ip2 & msk;
                        if (nip1 == nip2)
                        {
                            retval = 2 + 8;
                        }
                    }
                }
            }

            return retval;
        }
        public String getStatus(NetworkInterface nif)
        {
            int state = getStatusInt(nif);
            // A read error is reported only when flag 8 stands alone; otherwise the first set bit
            // among 1, 2 and 4 decides, and no bit falls back to IPnotOK.
            if ((state & 8) == 8 && (state & 1) == 0 && (state & 6) == 0)
                return Resource1.READERROR;
            
            if ((state & 1) == 1)
                return Resource1.OK;
            if ((state & 2) == 2)
                    return Resource1.SubnetNotOK;
            if ((state & 4) == 4)
                return Resource1.IPnotOK;
            return Resource1.IPnotOK;
        }
        /// <summary>
        /// Sends buffer to m_ep the way readRecord does and returns true when any non-empty reply
        /// arrives within 500 ms; the reply's content is not examined.
        /// </summary>
        public bool writeRecord(NetworkInterface nif, byte[] buffer)
        {
            try
            {
                int idx = devcount.findFirstIPV4Idx(nif);
                IPAddress ipAddress = nif.GetIPProperties().UnicastAddresses[idx].Address;

                m_main.m_soc.ReceiveTimeout = 500;
                m_main.m_soc.Blocking = true;

                m_main.emptySoc();

                m_main.m_soc.SendTo(buffer, m_ep);

                byte[] recbuffer = new byte[2000];
                byte[] retval = null;

                int rxlen = 0;
                try
                {
                    EndPoint oldEP = new IPEndPoint(0, 0);
                    rxlen = m_main.m_soc.ReceiveFrom(recbuffer, ref oldEP);

                    if (rxlen > 0)
                    {
                        retval = new byte[rxlen];
                        for (int i = 0; i < rxlen; i++)
                            retval[i] = recbuffer[i];
                    }
                }
                catch
                {
                    // Timeout or receive error.
                    return false;
                }

                if (retval != null)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        public bool waitForReboot(NetworkInterface nif, Fortschritt progress)
        {
            try
            {

                // Clearing the reply makes the loop run, and a later readConfig then reads record
                // 246 again.
                m_rxAK = null;
                int i = 0;
                // At most 20 tries, each up to a 500 ms timeout plus a 250 ms pause, so about 15 s
                // at worst; progress runs from 40 to 97.
                while (m_rxAK == null && i < 20)
                {
                    progress.setProgress(40 + i * 3, Resource1.WaitForReset);
                    m_rxAK = readRecord(nif, 246);
                    i++;
                    if (m_rxAK == null)
                        Thread.Sleep(250);
                }

                progress.setProgress(100, "");
                if (m_rxAK == null)
                {
                    progress.setText(Resource1.TIMEOUT, true);
                    return false;
                }
                else
                {
                    progress.setText(Resource1.OK2, true);
                    return true;
                }
            }
            catch
            {
                MessageBox.Show("Internal ERROR 5");
            }
            progress.setText(Resource1.ERROR, true);
            return false;
        }
        /// <summary>
        /// Falls back to writeIP when record 0 was never read; otherwise it writes record 0 and
        /// then record 4 and, if read is true, waits for the device and re-reads it, else pauses
        /// 3.5 s.
        /// </summary>
        public bool writeConfig(NetworkInterface nif, Fortschritt progress, bool read)
        {
            if (m_ok)
                progress.setProgress(0, Resource1.SendRecord0);
            if(m_rxRec0 == null)
            {
                return writeIP(nif, progress, read);
            }
            // Without record 4 nothing is sent, so the device is not left half written.
            if (m_rxRec4 == null)
            {
                progress.setText(Resource1.ERROR, true);
                return false;
            }
                
            // The first four bytes of the stored reply are overwritten with the write header for
            // record 0 before sending.
            m_rxRec0[0] = 0x00;
            m_rxRec0[1] = 0x01;
            m_rxRec0[2] = 0x00;
            m_rxRec0[3] = 0xfd;

            // Keeps the stop bits in 6-7 and forces the lower bits to 0x0C; bytes 22, 38 and 39
            // are also set to fixed values.
            m_rxRec0[20] &= 0xC0;
            m_rxRec0[20] |= 0x0C;
            m_rxRec0[22] = 0x00;
            m_rxRec0[38] = 0x91;
            m_rxRec0[39] = 0x00;

            if (!writeRecord(nif, m_rxRec0))
            {
                progress.setText(Resource1.ERROR, true);
                return false;
            }

            progress.setText(Resource1.OK2, true);

            progress.setProgress(20, Resource1.SendRecord4);
            // Record 4 gets its own header; if this send fails, record 0 has already been sent.
            m_rxRec4[0] = 0x00;
            m_rxRec4[1] = 0x00;
            m_rxRec4[2] = 0x00;
            m_rxRec4[3] = 0xc4;

            if (!writeRecord(nif, m_rxRec4))
            {
                progress.setText(Resource1.ERROR, true);
                return false;
            }
            progress.setText(Resource1.OK2, true);
            byte[] ipbytes = new byte[4];
            ipbytes[0] = m_rxRec0[4];
            ipbytes[1] = m_rxRec0[5];
            ipbytes[2] = m_rxRec0[6];
            ipbytes[3] = m_rxRec0[7];
            IPAddress newIP = new IPAddress(ipbytes);
            
            // Later requests go to the address just written, on port 30718.
            m_ep = new IPEndPoint(newIP, 30718);

            bool retval = true;

            if (read)
            {
                // A short pause comes before polling starts.
                Thread.Sleep(250);
                retval = waitForReboot(nif, progress);
                if (retval)
                {
                    progress.setText(Resource1.ReadParams, false);
                    retval = readConfig(nif);
                    if (retval)
                    {
                        progress.setText(Resource1.OK2, true);
                    }
                    else
                        progress.setText(Resource1.ERROR, true);

                }
            }
            else
                Thread.Sleep(3500);
            progress.setProgress(100, "");
            return retval;
        }

        /// <summary>
        /// Broadcasts an address-setup packet built from the discovery reply and m_newIP, waits for
        /// no answer, then points m_ep at the new address.
        /// </summary>
        public bool writeIP(NetworkInterface nif, Fortschritt progress, bool read)
        {
            progress.setProgress(0, Resource1.SetIP);


            // Layout: header 00 00 00 FC, ASCII IP-SETUP, two zero bytes, bytes 28-29 of m_rxAK
            // (the last two MAC bytes getMacString shows), then the four new address bytes.
            byte[] txBufSetup = new byte[20];
            txBufSetup[0] = 0x00;
            txBufSetup[1] = 0x00;
            txBufSetup[2] = 0x00;
            txBufSetup[3] = 0xfc;


            txBufSetup[4] = (byte)'I';
            txBufSetup[5] = (byte)'P';
            txBufSetup[6] = (byte)'-';
            txBufSetup[7] = (byte)'S';
            txBufSetup[8] = (byte)'E';
            txBufSetup[9] = (byte)'T';
            txBufSetup[10] = (byte)'U';
            txBufSetup[11] = (byte)'P';
            txBufSetup[12] = 0x00;
            txBufSetup[13] = 0x00;

            // Needs m_rxAK; a null discovery reply throws here.
            txBufSetup[14] = m_rxAK[28];
            txBufSetup[15] = m_rxAK[29];
            txBufSetup[16] = m_newIP[0];
            txBufSetup[17] = m_newIP[1];
            txBufSetup[18] = m_newIP[2];
            txBufSetup[19] = m_newIP[3];



            int idx = devcount.findFirstIPV4Idx(nif);
            IPAddress ip = nif.GetIPProperties().UnicastAddresses[idx].Address;
            IPAddress mask = nif.GetIPProperties().UnicastAddresses[idx].IPv4Mask;

            byte[] bcbuf = new byte[4];
            bcbuf[0] = (byte)(ip.GetAddressBytes()[0] | (255 - mask.GetAddressBytes()[0]));
            bcbuf[1] = (byte)(ip.GetAddressBytes()[1] | (255 - mask.GetAddressBytes()[1]));
            bcbuf[2] = (byte)(ip.GetAddressBytes()[2] | (255 - mask.GetAddressBytes()[2]));
            bcbuf[3] = (byte)(ip.GetAddressBytes()[3] | (255 - mask.GetAddressBytes()[3]));
            IPAddress bcaddr = new IPAddress(bcbuf);

            IPEndPoint bcep = new IPEndPoint(IPAddress.Broadcast, 30718);

            m_main.m_soc.ReceiveTimeout = 500;
            m_main.m_soc.Blocking = true;

            m_main.emptySoc();

            // No reply is read; when read is true, waitForReboot judges success later.
            m_main.m_soc.SendTo(txBufSetup, bcep);

            progress.setProgress(20, Resource1.SetIP);

            IPAddress newIP = new IPAddress(m_newIP);
            m_ep = new IPEndPoint(newIP, 30718);

            bool retval = true;

            // Completes the same way as writeConfig, without its initial 250 ms pause.
            if (read)
            {
                retval = waitForReboot(nif, progress);
                if (retval)
                {
                    retval = readConfig(nif);
                    if (retval)
                    {
                        progress.setText(Resource1.OK2, true);
                    }
                    else
                        progress.setText(Resource1.ERROR, true);

                }
            }
            else
                Thread.Sleep(3500);
            progress.setProgress(100, "");
            // Without read, the result is true once the broadcast has been sent.
            return retval;

        }
    }
}
