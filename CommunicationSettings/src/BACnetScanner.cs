/*
 * Discovers BACnet devices on a background thread and reports them to a form. It broadcasts a
 * Who-Is request to each configured broadcast address and collects I-Am replies until a receive
 * returns no data. It then asks each device found for its properties, sending at most three
 * requests per device. Results reach the form through Form.Invoke with the supplied delegate, and
 * a finish delegate runs at the end. The form and both delegates are held in static fields, so a
 * second scan started while one is running changes where the first thread reports.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Communication;

namespace CommunicationSettings
{
    class BACnetScanner
    {
        /// <summary>
        /// Invoked on the form's thread with one argument: either a newly found device or a device
        /// object whose properties were decoded.
        /// </summary>
        static Delegate bacNetMethod;
        static Delegate bacNetFinish;
        static Form bacNetForm;
        /// <summary>
        /// The form and delegates are stored before the thread starts, because bacNetScan reads
        /// them from the static fields. The method delegate must take one argument and the finish
        /// delegate none.
        /// </summary>
        public static Thread BACnetScanDevices(Form form, Delegate method, Delegate finishOK)
        {
            bacNetForm = form;
            bacNetMethod = method;
            bacNetFinish = finishOK;
            Thread scanner = new Thread(bacNetScan);
            scanner.Start(); 
            return scanner;
        }

        static void bacNetScan()
        {
            try
            {
                System.Collections.ArrayList devices = new System.Collections.ArrayList();

                // This one buffer is reused for every send and receive in the scan.
                byte[] bufferSend = new byte[1500];
                int len = BACnet.BACnetDevice.EncodeWhoIs(ref bufferSend);

                // With no broadcast address configured, the limited broadcast address is written
                // back into the shared configuration, so later readers of BroadcastIPs also see
                // it.
                if (Communication.Configuration.Current.BroadcastIPs == null ||
                    Communication.Configuration.Current.BroadcastIPs.Length == 0)
                {
                    Communication.Configuration.Current.BroadcastIPs = new string[]{"255.255.255.255"};
                }

                foreach (string ip in Communication.Configuration.Current.BroadcastIPs)
                {
                    // A failed send to one address is ignored so the remaining addresses are still
                    // tried.
                    try
                    {
                        Communication.Connection.BACnetSendPDU(ip, bufferSend, len);
                    }
                    catch (Exception)
                    {
                    }
                }

                string ipAddress = null;
                len = Communication.Connection.BACnetReceivePDU(ref bufferSend, ref ipAddress);
                //get a whois reply back for each device
                while (len > 0)
                {
                    // A reply that does not decode gives null and is skipped, but reading goes on.
                    BACnet.BACnetDevice dev = BACnet.BACnetDevice.DecodeIAm(bufferSend, ipAddress);
                    if (dev != null)
                    {
                        // Duplicates are found by instance number, so a device answering through
                        // several broadcast addresses is listed and reported once.
                        bool exists = false;
                        foreach (BACnet.BACnetDevice am in devices)
                        {
                            if (dev.Instance == am.Instance)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            devices.Add(dev);
                            // Invoke runs the delegate on the form's UI thread and waits until it
                            // returns.
                            bacNetForm.Invoke(bacNetMethod, dev);
                        }
                    }
                    // This is reset before each receive so the sender address belongs to the new
                    // reply only.
                    ipAddress = null;
                    len = Communication.Connection.BACnetReceivePDU(ref bufferSend, ref ipAddress);
                }


                //ask every device to send its properties within three retries then skip it
                byte[] retry = new byte[devices.Count];
                for (int i = 0; i < retry.Length; i++)
                    retry[i] = 0;
                // nextDevice cycles through the list, and retry[i] counts the requests sent to
                // device i. A count of 3 means the device is finished.
                int nextDevice = 0;

                while (nextDevice < devices.Count)
                {
                    //find next uncompleted
                    int j = 0;
                    // This checks at most Count positions from nextDevice, wrapping to 0. With
                    // retries {3,1,3} and nextDevice 0, it moves to 1 and stops there. If every
                    // count is 3, j reaches Count and the loop ends.
                    for (; j < devices.Count; j++)
                    {
                        if (retry[nextDevice] < 3)
                            break;
                        nextDevice++;
                        if (nextDevice >= devices.Count)
                            nextDevice = 0;
                    }
                    if (j >= devices.Count)
                        break;
                    BACnet.BACnetDevice dev = (BACnet.BACnetDevice)devices[nextDevice];
                    len = dev.EncodeReadPropertyMultiple(ref bufferSend);
                    Communication.Connection.BACnetSendPDU(dev.IP, bufferSend, len);
                    retry[nextDevice]++;


                    //get the response
                    string rec = null;
                    // The reply is matched to its object from the buffer by GetObjectByInvoke, not
                    // by the sender address in rec.
                    len = Communication.Connection.BACnetReceivePDU(ref bufferSend, ref rec);

                    // The retry count was already raised, so a failed receive costs that device
                    // one of its three attempts.
                    if (len <= 0)//failure
                    {
                        continue;
                    }
                    BACnet.BACnetObject bo = BACnet.BACnetInvoke.GetObjectByInvoke(bufferSend);
                    if (bo != null && bo.Type == BACnet.BACNET_OBJECT_TYPE.OBJECT_DEVICE)
                    {
                        bo.DecodeReadPropertyMultiple(bufferSend);
                        bacNetForm.Invoke(bacNetMethod, bo);
                        // Setting the count to 3 marks the device as done so it is not asked
                        // again.
                        if (devices.Contains(bo))
                            retry[devices.IndexOf(bo)] = 3;
                    }
                }

            }
            catch (Exception)
            {
                
            }
            // The finish callback still runs when the scan stopped early, because the outer catch
            // swallows the exception.
            try
            {
                bacNetForm.Invoke(bacNetFinish);
            }
            catch (InvalidOperationException)
            {
                // The form was closed during the scan, so there is no one to tell.
            }
        }
    }
}
