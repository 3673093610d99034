/*
 * Builds a window with a device list, a Scan button and a status label, then hands the scan to
 * BACnetScanner with two callbacks: DeviceFound for each device reported and ScanFinished at the
 * end. Rows are keyed by device instance, so a repeated report updates a row instead of adding
 * one. Column clicks install a new sorter from the column and direction kept in two fields.
 */
using System;
using System.Windows.Forms;

using BACnet;

namespace CommunicationSettings
{
    /// <summary>
    /// Lists the BACnet/IP devices that a scan finds.
    /// </summary>
    class MainForm : Form
    {
        internal ListView listDevices = new ListView();
        internal Button buttonScan = new Button();
        internal Label labelStatus = new Label();
        /// <summary>
        /// -1 matches no column, so the first click on any column sorts ascending.
        /// </summary>
        int sortColumn = -1;
        SortOrder sortOrder = SortOrder.None;

        public MainForm()
        {
            Text = "CommunicationSettings";
            Width = 900;
            Height = 400;

            listDevices.View = View.Details;
            listDevices.FullRowSelect = true;
            listDevices.Dock = DockStyle.Fill;
            foreach (string column in new string[] { "IP address", "Instance", "Name", "Vendor", "Model", "Firmware", "Software", "Description" })
            {
                listDevices.Columns.Add(column, 100);
            }
            listDevices.ColumnClick += ColumnClicked;

            buttonScan.Text = "Scan";
            buttonScan.Dock = DockStyle.Top;
            buttonScan.Click += ScanClicked;
            labelStatus.Dock = DockStyle.Bottom;

            Controls.Add(listDevices);
            Controls.Add(buttonScan);
            Controls.Add(labelStatus);
        }

        void ScanClicked(object sender, EventArgs e)
        {
            // Disabled until ScanFinished runs, so the button cannot start another scan while one
            // is running.
            buttonScan.Enabled = false;
            labelStatus.Text = "Scanning...";
            BACnetScanner.BACnetScanDevices(this, new Action<BACnetObject>(DeviceFound), new MethodInvoker(ScanFinished));
        }

        /// <summary>
        /// Adds a row for a device not yet listed, or refreshes the row of its instance.
        /// </summary>
        internal void DeviceFound(BACnetObject found)
        {
            BACnetDevice device = (BACnetDevice)found;
            ListViewItem item = new ListViewItem(new string[] { device.IP, device.Instance.ToString(),
                device.Name, device.Vendor, device.Model, device.Firmware, device.Software, device.Description });
            item.Name = device.Instance.ToString();
            // Rows are keyed by instance number alone, so a device answering twice, or another
            // address reporting the same instance, replaces the existing row.
            int index = listDevices.Items.IndexOfKey(item.Name);
            if (index < 0)
            {
                listDevices.Items.Add(item);
            }
            else
            {
                listDevices.Items[index] = item;
            }
        }

        void ScanFinished()
        {
            buttonScan.Enabled = true;
            labelStatus.Text = listDevices.Items.Count + " device(s) found";
        }

        /// <summary>
        /// Sorts by the clicked column; a second click on the same column reverses the order.
        /// </summary>
        internal void ColumnClicked(object sender, ColumnClickEventArgs e)
        {
            // Example: clicking column 1 gives Ascending, clicking it again gives Descending, and
            // a third click gives Ascending again; clicking column 2 next starts at Ascending.
            sortOrder = (e.Column == sortColumn && sortOrder == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
            sortColumn = e.Column;
            // Assigning a sorter makes the ListView sort its items at once.
            listDevices.ListViewItemSorter = new ListViewItemComparer3(sortColumn, sortOrder);
        }
    }
}
