/*
 * Builds the main window and drives the whole search-and-write cycle from its buttons. The adapter
 * box fills at start, and Search calls search on the chosen adapter: it broadcasts one request,
 * keeps every reply as a Dev in m_devs, has each read its records, then lists them. Picking a row
 * makes it m_dev and copies its values into the fields. Write runs setFields to push the fields
 * into m_dev, then writeConfig on m_nif. m_nif and m_dev only get values through a search and a
 * selection, so Write does nothing before both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace _09SE_CFG
{
    /// <summary>
    /// The main window. It lists the PC's adapters with an IPv4 address, searches the devices on
    /// the chosen one and writes the settings of the selected device. Every request of Dev goes
    /// through m_soc.
    /// </summary>
    public class devcount : Form
    {
        /// <summary>
        /// Public so tests can close it; each search closes the previous socket and opens a new
        /// one, so at most one is open at a time.
        /// </summary>
        public Socket m_soc;
        public List<Dev> m_devs = new List<Dev>();
        /// <summary>
        /// Kept in the same order as the items of m_cbAdapter, so the combo's selected index is
        /// also the index into this list.
        /// </summary>
        public List<NetworkInterface> m_nifs = new List<NetworkInterface>();
        /// <summary>
        /// Adapter of the last search; status and writes use it.
        /// </summary>
        NetworkInterface m_nif;
        /// <summary>
        /// Row chosen in the list; search resets it to null, and it stays null until a row is
        /// selected.
        /// </summary>
        Dev m_dev;
        ComboBox m_cbAdapter = new ComboBox();
        ListView m_lvDevs = new ListView();
        TextBox m_tbIP = new TextBox();
        TextBox m_tbBits = new TextBox();
        Label m_lbMask = new Label();
        TextBox m_tbGW = new TextBox();
        TextBox m_tbPort = new TextBox();
        ComboBox m_cbBaud = new ComboBox();
        ComboBox m_cbStop = new ComboBox();
        ComboBox m_cbMode = new ComboBox();
        TextBox m_tbRemIP = new TextBox();
        TextBox m_tbRemPort = new TextBox();
        TextBox m_tbDescr = new TextBox();
        TextBox m_tbMac = new TextBox();
        /// <summary>
        /// Order matters: labels and positions come from the index, names must match it one-to-one,
        /// and index 0 must stay the IP box, the one field left enabled without record 0.
        /// </summary>
        Control[] m_fields;

        public devcount()
        {
            Text = "09SE_CFG";
            ClientSize = new Size(780, 440);
            m_cbAdapter.DropDownStyle = ComboBoxStyle.DropDownList;
            m_cbAdapter.SetBounds(10, 10, 400, 20);
            Controls.Add(m_cbAdapter);
            addButton("Search", 420, 9, new EventHandler(search_Click));
            m_lvDevs.View = View.Details;
            m_lvDevs.FullRowSelect = true;
            m_lvDevs.HideSelection = false;
            m_lvDevs.MultiSelect = false;
            m_lvDevs.SetBounds(10, 40, 760, 200);
            // MAC gets 120 pixels, every other column 80.
            foreach (String column in new String[] { "MAC", "IP", "Type", "Version", "Status", "Port", "Baud", "Connection mode", "Description" })
                m_lvDevs.Columns.Add(column, column == "MAC" ? 120 : 80);
            m_lvDevs.SelectedIndexChanged += new EventHandler(devs_SelectedIndexChanged);
            Controls.Add(m_lvDevs);

            // Items are the text of each baud value, so setBaud gets the combo text and showFields
            // finds getBaudrate's text with IndexOf.
            foreach (int baud in Dev.lantronixBaud)
                m_cbBaud.Items.Add("" + baud);
            m_cbStop.Items.AddRange(new String[] { "1", "2" });
            // Item order is the mode number: getRemoteConnection's value is used directly as
            // SelectedIndex and setRemoteConnection gets it back.
            m_cbMode.Items.AddRange(new String[] { Resource1.ConMode0, Resource1.ConMode1, Resource1.ConMode2, Resource1.ConMode3, Resource1.ConMode4, Resource1.ConMode5 });
            m_fields = new Control[] { m_tbIP, m_tbBits, m_tbGW, m_tbPort, m_cbBaud, m_cbStop, m_cbMode, m_tbRemIP, m_tbRemPort, m_tbDescr, m_tbMac };
            String[] names = { "IP", "Subnet host bits", "Gateway", "Port", "Baud rate", "Stop bits", "Connection mode", "Remote IP", "Remote port", "Description", "MAC" };
            for (int i = 0; i < m_fields.Length; i++)
            {
                Label label = new Label();
                label.Text = names[i];
                // Six rows per column: for i = 7, the Remote IP label lands at x = 10 + 380 = 390,
                // y = 253 + 28 = 281, with its box at x = 505.
                label.SetBounds(10 + 380 * (i / 6), 253 + 28 * (i % 6), 110, 20);
                m_fields[i].SetBounds(125 + 380 * (i / 6), 250 + 28 * (i % 6), 220, 20);
                if (m_fields[i] is ComboBox)
                    ((ComboBox)m_fields[i]).DropDownStyle = ComboBoxStyle.DropDownList;
                Controls.Add(label);
                Controls.Add(m_fields[i]);
            }
            // Narrowed so the mask label, placed in row 1 at x = 170, fits beside it.
            m_tbBits.Width = 40;
            m_lbMask.SetBounds(170, 281, 150, 20);
            Controls.Add(m_lbMask);
            addButton("Write", 505, 390, new EventHandler(write_Click));

            foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                int idx = findFirstIPV4Idx(nif);
                if (idx >= 0)
                {
                    m_nifs.Add(nif);
                    m_cbAdapter.Items.Add(nif.Name + " (" + nif.GetIPProperties().UnicastAddresses[idx].Address + ")");
                }
            }
            // With no IPv4 adapter nothing is selected and search_Click does nothing.
            if (m_nifs.Count > 0)
                m_cbAdapter.SelectedIndex = 0;
        }
        void addButton(String text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, 90, 24);
            button.Click += click;
            Controls.Add(button);
        }
        public static bool checkIPV4Address(IPAddress ip)
        {
            return ip.AddressFamily == AddressFamily.InterNetwork;
        }
        /// <summary>
        /// Index of the adapter's first IPv4 address in its unicast addresses, -1 when it has none.
        /// </summary>
        public static int findFirstIPV4Idx(NetworkInterface nif)
        {
            for (int i = 0; i < nif.GetIPProperties().UnicastAddresses.Count; i++)
            {
                if (checkIPV4Address(nif.GetIPProperties().UnicastAddresses[i].Address))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Reads and drops every datagram waiting on m_soc.
        /// </summary>
        public void emptySoc()
        {
            byte[] recbuffer = new byte[2000];
            EndPoint ep = new IPEndPoint(0, 0);
            // Available counts queued bytes, so ReceiveFrom is only called when a datagram is
            // waiting and the loop never blocks.
            while (m_soc.Available > 0)
                m_soc.ReceiveFrom(recbuffer, ref ep);
        }
        /// <summary>
        /// Broadcasts a request for record 246 on the adapter, takes every reply until the timeout
        /// as one device, reads the records of each and lists them sorted by MAC.
        /// </summary>
        public void search(NetworkInterface nif)
        {
            if (m_soc != null)
                m_soc.Close();
            m_soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_soc.EnableBroadcast = true;
            // Port 0 lets the system choose; binding to the adapter's first IPv4 address makes the
            // broadcast go out on that adapter and the replies come back to this socket.
            m_soc.Bind(new IPEndPoint(nif.GetIPProperties().UnicastAddresses[findFirstIPV4Idx(nif)].Address, 0));
            // The collection loop below ends only when a receive fails, normally after 1000 ms
            // without a reply.
            m_soc.ReceiveTimeout = 1000;
            m_soc.SendTo(new byte[] { 0x00, 0x00, 0x00, 0xf6 }, new IPEndPoint(IPAddress.Broadcast, 30718));

            m_nif = nif;
            m_devs.Clear();
            m_dev = null;
            byte[] recbuffer = new byte[2000];
            try
            {
                while (true)
                {
                    EndPoint ep = new IPEndPoint(0, 0);
                    // Each datagram received becomes its own Dev, with the sender kept as its
                    // endpoint.
                    int rxlen = m_soc.ReceiveFrom(recbuffer, ref ep);
                    Dev dev = new Dev(this);
                    dev.m_ep = ep;
                    dev.m_rxAK = new byte[rxlen];
                    // recbuffer is reused for the next receive, so the reply must be copied out.
                    Array.Copy(recbuffer, dev.m_rxAK, rxlen);
                    m_devs.Add(dev);
                }
            }
            catch (SocketException)
            {
            }
            // Records are only read once listening has stopped, one device after another over the
            // same socket.
            foreach (Dev dev in m_devs)
                dev.readConfig(nif);
            // Uses Dev's own ordering; the tests expect MAC order.
            m_devs.Sort();
            showDevs();
        }
        void showDevs()
        {
            // Clearing raises SelectedIndexChanged with no selection, which the handler ignores.
            m_lvDevs.Items.Clear();
            foreach (Dev dev in m_devs)
            {
                ListViewItem item = new ListViewItem(new String[] { dev.getMacString(), dev.getIPString(), dev.getType(), dev.getVersion(),
                    dev.getStatus(m_nif), dev.getPort(), dev.getBaudrate(), dev.getRemoteConnectionStr(), dev.getDescr() });
                item.Tag = dev;
                m_lvDevs.Items.Add(item);
                // Selecting raises SelectedIndexChanged, so after a write the current device is
                // selected again and its fields refilled; after a search m_dev is null and no row
                // is selected.
                item.Selected = dev == m_dev;
            }
        }
        void showFields()
        {
            m_tbIP.Text = m_dev.getIPString();
            m_tbBits.Text = "" + m_dev.getSubnetBits();
            // The mask label is only updated here, not while the host bits box is being edited.
            m_lbMask.Text = m_dev.getSubnet();
            m_tbGW.Text = m_dev.getDefaultGW();
            m_tbPort.Text = m_dev.getPort();
            // An unknown rate reads as "?", IndexOf gives -1 and the box shows no selection; the
            // same holds for stop bits.
            m_cbBaud.SelectedIndex = m_cbBaud.Items.IndexOf(m_dev.getBaudrate());
            m_cbStop.SelectedIndex = m_cbStop.Items.IndexOf(m_dev.getStoppBit());
            m_cbMode.SelectedIndex = m_dev.getRemoteConnection();
            m_tbRemIP.Text = m_dev.getRemIP();
            m_tbRemPort.Text = m_dev.getRemPort();
            m_tbDescr.Text = m_dev.getDescr();
            m_tbMac.Text = m_dev.getMacString();
            // Without record 0 only the address can be set, by broadcast.
            for (int i = 1; i < m_fields.Length; i++)
                m_fields[i].Enabled = m_dev.m_rxRec0 != null;
        }
        /// <summary>
        /// Applies the fields through Dev's setters and returns the name of the first field that
        /// is refused, or null when all are taken.
        /// </summary>
        String setFields()
        {
            // IP goes first because it is the only value a device without record 0 can take.
            if (!m_dev.setIPString(m_tbIP.Text))
                return "IP";
            if (m_dev.m_rxRec0 == null)
                return null;
            int bits;
            // Text that is not a number is refused before Dev sees it.
            if (!int.TryParse(m_tbBits.Text, out bits) || !m_dev.setSubnetBits(bits))
                return "Subnet host bits";
            if (!m_dev.setDefaultGW(m_tbGW.Text))
                return "Gateway";
            if (!m_dev.setPort(m_tbPort.Text))
                return "Port";
            if (!m_dev.setBaud(m_cbBaud.Text))
                return "Baud rate";
            if (!m_dev.setStoppBit(m_cbStop.Text))
                return "Stop bits";
            m_dev.setRemoteConnection(m_cbMode.SelectedIndex);
            if (!m_dev.setRemIPString(m_tbRemIP.Text))
                return "Remote IP";
            if (!m_dev.setRemPort(m_tbRemPort.Text))
                return "Remote port";
            m_dev.setDescr(m_tbDescr.Text);
            // The MAC is parsed and set only when its text was changed, so an unchanged address is
            // never rewritten.
            if (m_tbMac.Text != m_dev.getMacString())
            {
                // "02-00-00-00-01-09" splits into six parts, each parsed as hex, giving 0x02,
                // 0x00, 0x00, 0x00, 0x01, 0x09.
                String[] parts = m_tbMac.Text.Split('-');
                byte[] mac = new byte[6];
                if (parts.Length != 6)
                    return "MAC";
                for (int i = 0; i < 6; i++)
                {
                    if (!byte.TryParse(parts[i], NumberStyles.HexNumber, null, out mac[i]))
                        return "MAC";
                }
                m_dev.setMac(mac);
            }
            return null;
        }
        void search_Click(object sender, EventArgs e)
        {
            if (m_cbAdapter.SelectedIndex >= 0)
                search(m_nifs[m_cbAdapter.SelectedIndex]);
        }
        void devs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Also reached while the list is cleared or a selection changes, when nothing is
            // selected.
            if (m_lvDevs.SelectedItems.Count == 0)
                return;
            m_dev = (Dev)m_lvDevs.SelectedItems[0].Tag;
            showFields();
        }
        void write_Click(object sender, EventArgs e)
        {
            if (m_dev == null)
                return;
            // Fields are applied in order, so when one is refused the ones before it are already
            // in m_dev.
            String field = setFields();
            if (field != null)
            {
                MessageBox.Show("Invalid value: " + field);
                return;
            }
            // Shown non-modally, owned by this window, and handed to writeConfig.
            Fortschritt progress = new Fortschritt();
            progress.Show(this);
            // List and fields are refreshed only when the write reports success.
            if (m_dev.writeConfig(m_nif, progress, true))
            {
                showDevs();
                showFields();
            }
        }
    }
}
