/*
 * Runs the window end to end. One test starts two Python device processes on loopback addresses,
 * points the broadcast list at them and waits for a real scan to finish. The other feeds devices
 * straight into DeviceFound and checks the sort order after each column click.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BACnet;
using Xunit;

namespace CommunicationSettings.Tests
{
    public class WindowTests
    {
        static string[] Rows(MainForm form)
        {
            // Joins each row's cell texts with "|" so a whole row compares as one string. An empty
            // Description leaves a trailing "|".
            return form.listDevices.Items.Cast<ListViewItem>()
                .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)))
                .ToArray();
        }

        /// <summary>Starts the stand-in device of stubs/ and waits until it listens.</summary>
        static Process StartDevice(params string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent directories from the test output folder until one holds the stubs
            // folder.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            ProcessStartInfo start = new ProcessStartInfo("python3",
                Path.Combine(root, "stubs", "bacnet_device.py") + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process device = Process.Start(start);
            // Blocks until the device prints its first line, which marks that it is listening
            // before any scan is sent.
            device.StandardOutput.ReadLine();
            return device;
        }

        [Fact]
        public void ScanListsEachDeviceOnceWithItsProperties()
        {
            Process first = StartDevice("127.0.0.2", "10", "name=Boiler 1", "vendor=Acme", "model=B-200",
                "firmware=1.4", "software=2.0.1", "description=Basement boiler");
            Process second = StartDevice("127.0.0.3", "9", "name=Chiller", "vendor=Polar", "model=C-9",
                "firmware=3.1", "software=7");
            try
            {
                Communication.Configuration.Current.BroadcastIPs = new[] { "127.0.0.2", "127.0.0.2", "127.0.0.3" };
                MainForm form = new MainForm();
                form.Show();
                form.buttonScan.PerformClick();
                // Still disabled after the click returns, so the scan is still running.
                Assert.False(form.buttonScan.Enabled);
                DateTime end = DateTime.Now.AddSeconds(30);
                // Handles pending window messages while waiting up to 30 seconds for ScanFinished
                // to re-enable the button.
                while (!form.buttonScan.Enabled && DateTime.Now < end)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // The devices answer in any order.
                Assert.Equal(new[] {
                    "127.0.0.2|10|Boiler 1|Acme|B-200|1.4|2.0.1|Basement boiler",
                    "127.0.0.3|9|Chiller|Polar|C-9|3.1|7|" }, Rows(form).OrderBy(row => row));
                // Matches the count in "2 device(s) found".
                Assert.Contains("2", form.labelStatus.Text);
                form.Close();
            }
            finally
            {
                // Runs even when an assertion fails, so no device process outlives the test.
                first.Kill();
                second.Kill();
            }
        }

        [Fact]
        public void ColumnClickSortsAndASecondClickReverses()
        {
            MainForm form = new MainForm();
            form.Show();
            // The instances 9, 10 and 100 sort differently as text ("10", "100", "9"), so the
            // expected order shows a numeric sort.
            foreach (var row in new[] { new { Instance = 10u, Name = "b", IP = "127.0.0.2" }, new { Instance = 9u, Name = "c", IP = "127.0.0.4" }, new { Instance = 100u, Name = "a", IP = "127.0.0.3" } })
            {
                BACnetDevice device = new BACnetDevice(row.Instance, new BACNET_ADDRESS(), row.IP);
                device.Name = row.Name;
                form.DeviceFound(device);
            }

            form.ColumnClicked(form.listDevices, new ColumnClickEventArgs(1));
            Assert.Equal(new[] { "9", "10", "100" }, form.listDevices.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            form.ColumnClicked(form.listDevices, new ColumnClickEventArgs(1));
            Assert.Equal(new[] { "100", "10", "9" }, form.listDevices.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            form.ColumnClicked(form.listDevices, new ColumnClickEventArgs(2));
            Assert.Equal(new[] { "a", "b", "c" }, form.listDevices.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
            // Column 0 holds the IP address, which is the item's own Text.
            form.ColumnClicked(form.listDevices, new ColumnClickEventArgs(0));
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }, form.listDevices.Items.Cast<ListViewItem>().Select(i => i.Text));
            form.Close();
        }
    }
}
