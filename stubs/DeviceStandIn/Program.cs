// Stand-in for the serial-to-Ethernet device servers that 09SE_CFG configures. It is not a device:
// it only answers the UDP protocol on port 30718 that src/Dev.cs speaks, on loopback addresses.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// One device: its records and, once it has a loopback IP, its own socket.
    /// </summary>
    public class Device
    {
        public byte[] m_rec246 = new byte[30];
        public byte[] m_rec0 = new byte[40];
        public byte[] m_rec4 = new byte[130];
        public byte[] m_version;
        public Socket m_soc;
        public DateTime m_reboot = DateTime.MaxValue;

        public Device(String ip, byte major, String type, byte mac5, int port, byte baud, byte mode, String descr)
        {
            m_rec246[6] = 0x10;
            m_rec246[7] = major;
            m_rec246[8] = (byte)type[0];
            m_rec246[9] = (byte)type[1];
            IPAddress.Parse(ip).GetAddressBytes().CopyTo(m_rec0, 4);
            m_rec0[10] = 24;
            new byte[] { 127, 0, 0, 1 }.CopyTo(m_rec0, 16);
            m_rec0[20] = 0x4c;
            m_rec0[21] = baud;
            m_rec0[24] = (byte)port;
            m_rec0[25] = (byte)(port >> 8);
            m_rec0[26] = 0x0f;
            m_rec0[27] = 0x27;
            new byte[] { 127, 0, 0, 1 }.CopyTo(m_rec0, 28);
            m_rec0[32] = mode;
            new byte[] { 0x02, 0x00, 0x00, 0x00, 0x01, mac5 }.CopyTo(m_rec4, 8);
            for (int i = 37; i < m_rec4.Length; i++)
                m_rec4[i] = (byte)' ';
            Encoding.ASCII.GetBytes(descr).CopyTo(m_rec4, 37);
            if (major >= 6)
            {
                m_version = new byte[24];
                Encoding.ASCII.GetBytes(major + ".10.02").CopyTo(m_version, 16);
            }
            reboot();
        }
        /// <summary>
        /// Takes the IP from record 0 and the MAC from record 4, and answers on that IP from then on.
        /// </summary>
        public void reboot()
        {
            m_reboot = DateTime.MaxValue;
            Array.Copy(m_rec4, 8, m_rec246, 24, 6);
            IPAddress ip = new IPAddress(new byte[] { m_rec0[4], m_rec0[5], m_rec0[6], m_rec0[7] });
            if (m_soc != null && ((IPEndPoint)m_soc.LocalEndPoint).Address.Equals(ip))
                return;
            if (m_soc != null)
                m_soc.Close();
            m_soc = ip.GetAddressBytes()[0] == 127 ? StandIn.open(ip) : null;
            Console.WriteLine("reboot: " + ip + " " + BitConverter.ToString(m_rec246, 24, 6));
        }
        /// <summary>
        /// The reply to a unicast request, or null for a request the device does not take.
        /// </summary>
        public byte[] answer(byte[] rx, int len)
        {
            if (len == 4 && rx[3] == 0xf6)
                return m_rec246;
            if (len == 4 && rx[3] == 0xf8)
                return m_rec0;
            if (len == 4 && rx[3] == 0xe4)
                return m_rec4;
            if (len == 4 && rx[3] == 0xf4)
                return m_version;
            if (len > 4 && rx[1] == 0x01 && rx[3] == 0xfd)
                m_rec0 = copy(rx, len);
            else if (len > 4 && rx[3] == 0xc4)
            {
                m_rec4 = copy(rx, len);
                m_reboot = DateTime.Now.AddSeconds(1);
            }
            else
                return null;
            return new byte[] { 0x00, 0x00, 0x00, (byte)(rx[3] + 1) };
        }
        static byte[] copy(byte[] rx, int len)
        {
            byte[] record = new byte[len];
            Array.Copy(rx, record, len);
            return record;
        }
    }

    /// <summary>
    /// Runs the devices on one thread. The shared socket on 255.255.255.255:30718 takes only the
    /// broadcasts, so a request to an address that no device has stays unanswered; each device
    /// with a loopback IP answers unicast requests on its own socket. A device without one answers
    /// a search from m_out, which reads nothing, so its records can't be read.
    /// </summary>
    public class StandIn
    {
        public List<Device> m_devices = new List<Device>();
        Socket m_shared = open(IPAddress.Broadcast);
        Socket m_out = open(IPAddress.Loopback);
        Thread m_thread;
        volatile bool m_stop;

        public static Socket open(IPAddress ip)
        {
            Socket soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            soc.Bind(new IPEndPoint(ip, 30718));
            return soc;
        }
        /// <summary>
        /// Starts two set-up devices, at 127.0.0.2 and 127.0.0.3, and one that is not set up.
        /// </summary>
        public static StandIn start()
        {
            StandIn standIn = new StandIn();
            standIn.m_devices.Add(new Device("127.0.0.2", 6, "X6", 0x02, 10001, 2, 0x01, "Line 1 packing"));
            standIn.m_devices.Add(new Device("127.0.0.3", 5, "X5", 0x03, 10002, 8, 0x05, "Test bench"));
            standIn.m_devices.Add(new Device("0.0.0.0", 5, "X5", 0x01, 10001, 2, 0x00, ""));
            standIn.m_thread = new Thread(standIn.run);
            standIn.m_thread.IsBackground = true;
            standIn.m_thread.Start();
            return standIn;
        }
        public void stop()
        {
            m_stop = true;
            m_thread.Join();
        }
        void run()
        {
            byte[] rx = new byte[2000];
            while (!m_stop)
            {
                List<Socket> ready = new List<Socket>();
                ready.Add(m_shared);
                foreach (Device device in m_devices)
                {
                    if (DateTime.Now >= device.m_reboot)
                        device.reboot();
                    if (device.m_soc != null)
                        ready.Add(device.m_soc);
                }
                Socket.Select(ready, null, null, 100000);
                foreach (Socket soc in ready)
                {
                    EndPoint from = new IPEndPoint(0, 0);
                    int len = soc.ReceiveFrom(rx, ref from);
                    foreach (Device device in m_devices)
                    {
                        if (soc == m_shared)
                            broadcast(device, rx, len, from);
                        else if (soc == device.m_soc)
                        {
                            byte[] reply = device.answer(rx, len);
                            if (reply == null)
                                continue;
                            soc.SendTo(reply, from);
                            Console.WriteLine(from + " -> " + soc.LocalEndPoint + ": " + BitConverter.ToString(rx, 0, 4));
                        }
                    }
                }
            }
            m_shared.Close();
            m_out.Close();
            foreach (Device device in m_devices)
            {
                if (device.m_soc != null)
                    device.m_soc.Close();
            }
        }
        /// <summary>
        /// A search is answered by every device; IP-SETUP sets the IP of the device whose MAC ends
        /// in the given two bytes.
        /// </summary>
        void broadcast(Device device, byte[] rx, int len, EndPoint from)
        {
            if (len == 4 && rx[3] == 0xf6)
                (device.m_soc ?? m_out).SendTo(device.m_rec246, from);
            else if (len == 20 && rx[3] == 0xfc && rx[14] == device.m_rec246[28] && rx[15] == device.m_rec246[29])
            {
                Array.Copy(rx, 16, device.m_rec0, 4, 4);
                device.m_reboot = DateTime.Now.AddSeconds(1);
            }
            else
                return;
            Console.WriteLine(from + " -> broadcast: " + BitConverter.ToString(rx, 0, 4));
        }

        static void Main()
        {
            StandIn standIn = start();
            Console.WriteLine("Devices answer on UDP port 30718; Enter or Ctrl+C ends.");
            // Without a console to read, as when started in the background, it runs until killed.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            standIn.stop();
        }
    }
}
