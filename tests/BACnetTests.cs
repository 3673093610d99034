/*
 * Checks the BACnet frames byte for byte: the Who-Is broadcast, I-Am decoding, and the
 * ReadPropertyMultiple, WriteProperty and ReadProperty requests. Replies are matched to their
 * device through the invoke id that each request carries. Low-level tag, string and integer
 * encodings are checked as well. Three helpers build the expected octets: Encode runs a pointer
 * encoder, Frame trims a buffer to its used length, and Bytes joins mixed parts into one array.
 */
using System;
using System.Linq;
using System.Text;
using BACnet;
using Xunit;

// The invoke ids and the current configuration are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunicationSettings.Tests
{
    public unsafe class BACnetTests
    {
        /// <summary>
        /// Takes a pointer to the output and returns how many octets it wrote.
        /// </summary>
        delegate int Encoder(byte* apdu);

        static byte[] Encode(Encoder encoder)
        {
            byte[] buff = new byte[32];
            // Pinning keeps the pointer valid while the encoder writes. Only the octets it reports
            // are returned, and 32 octets hold any single value used here.
            fixed (byte* p = buff)
            {
                return buff.Take(encoder(p)).ToArray();
            }
        }

        static byte[] Frame(int len, byte[] buff)
        {
            return buff.Take(len).ToArray();
        }

        // Device 1234 as an object identifier: type 8 in the top 10 bits.
        static readonly byte[] Device1234 = { 0x02, 0x00, 0x04, 0xD2 };

        static byte[] Bytes(params object[] parts)
        {
            // A byte array is copied as is, a string becomes its ASCII octets, and any other value
            // becomes one octet, so 77 gives the octet 77.
            return parts.SelectMany(p => p is byte[] ? (byte[])p : p is string ? Encoding.ASCII.GetBytes((string)p) : new[] { Convert.ToByte(p) }).ToArray();
        }

        [Fact]
        public void WhoIsIsAGlobalBroadcastUnconfirmedRequest()
        {
            byte[] buff = new byte[1500];
            int len = BACnetDevice.EncodeWhoIs(ref buff);
            Assert.Equal(new byte[] { 0x81, 0x0B, 0x00, 0x0C, 0x01, 0x20, 0xFF, 0xFF, 0x00, 0xFF, 0x10, 0x08 }, Frame(len, buff));
        }

        [Fact]
        public void IAmDecodesToADeviceAndOtherFramesToNull()
        {
            // NPDU with source network 5, MAC 7; I-Am of device 1234, max APDU 1476, no segmentation, vendor 0
            byte[] iam = Bytes(0x81, 0x0B, 0x00, 0x15, 0x01, 0x08, 0x00, 0x05, 0x01, 0x07,
                0x10, 0x00, 0xC4, Device1234, 0x22, 0x05, 0xC4, 0x91, 0x03, 0x21, 0x00);
            BACnetDevice device = BACnetDevice.DecodeIAm(iam, "127.0.0.2");
            Assert.Equal(1234u, device.Instance);
            Assert.Equal(BACNET_OBJECT_TYPE.OBJECT_DEVICE, device.Type);
            Assert.Equal("127.0.0.2", device.IP);
            Assert.Equal(5, device.Address.net);
            Assert.Equal(new byte[] { 7 }, device.Address.mac);

            byte[] whois = new byte[1500];
            BACnetDevice.EncodeWhoIs(ref whois);
            Assert.Null(BACnetDevice.DecodeIAm(whois, "127.0.0.1"));
            // Sixteen octets stop one octet before the device identifier ends, and the cut frame
            // must decode to null.
            Assert.Null(BACnetDevice.DecodeIAm(iam.Take(16).ToArray(), "127.0.0.2"));
        }

        [Fact]
        public void ReadPropertyMultipleAskedOfADeviceIsMatchedAndDecoded()
        {
            BACnetDevice device = new BACnetDevice(1234, new BACNET_ADDRESS(), "127.0.0.2");
            // Preset values show that a property the ACK leaves unanswered, or answers with an
            // error, keeps its old value.
            device.Firmware = "kept";
            device.Description = "kept";
            byte[] buff = new byte[1500];
            int len = device.EncodeReadPropertyMultiple(ref buff);
            // The encoder chooses the invoke id, so the test reads it from octet 12 and echoes it
            // in the expected request and in the ACK.
            byte invoke = buff[12];
            // To every device on every network; confirmed request, 4 segments of 1476 octets;
            // object name, vendor, model, firmware, software, description
            Assert.Equal(Bytes(0x81, 0x0A, 0x00, 0x21, 0x01, 0x24, 0xFF, 0xFF, 0x00, 0xFF, 0x00, 0x25, invoke, 0x0E,
                0x0C, Device1234, 0x1E, 0x09, 77, 0x09, 121, 0x09, 70, 0x09, 44, 0x09, 12, 0x09, 28, 0x1F), Frame(len, buff));

            // Complex ACK: name, vendor, model and software as strings, description as an error,
            // firmware not answered
            byte[] ack = Bytes(0x81, 0x0A, 0x00, 0x00, 0x01, 0x00, 0x30, invoke, 0x0E, 0x0C, Device1234, 0x1E,
                0x29, 77, 0x4E, 0x75, 7, 0, "Boiler", 0x4F,
                0x29, 121, 0x4E, 0x75, 5, 0, "Acme", 0x4F,
                0x29, 70, 0x4E, 0x74, 0, "M1X", 0x4F,
                0x29, 12, 0x4E, 0x75, 6, 0, "2.0.1", 0x4F,
                0x29, 28, 0x5E, 0x91, 0x02, 0x91, 0x20, 0x5F, 0x1F);
            // Replaces the length placeholder with the real length. The ACK is under 256 octets,
            // so the high length octet stays 0.
            ack[3] = (byte)ack.Length;
            // The invoke id alone leads back to the exact device object that sent the request.
            Assert.Same(device, BACnetInvoke.GetObjectByInvoke(ack));
            device.DecodeReadPropertyMultiple(ack);
            Assert.Equal(new[] { "Boiler", "Acme", "M1X", "kept", "2.0.1", "kept" },
                new[] { device.Name, device.Vendor, device.Model, device.Firmware, device.Software, device.Description });

            // A character string of no octets, not even its character set, gives no characters.
            char[] text = { 'k' };
            fixed (byte* p = ack)
            fixed (char* t = text)
            {
                // With a length of 0 the decoder reads no octet of ack, writes no character and
                // returns 0.
                Assert.Equal(0, Bacdcode.decode_character_string(p, 0, t));
            }
            Assert.Equal('k', text[0]);
        }

        [Fact]
        public void SetInstanceWritesTheObjectIdentifier()
        {
            BACnetDevice device = new BACnetDevice(1234, new BACNET_ADDRESS(), "127.0.0.2");
            byte[] buff = new byte[1500];
            int len = device.EncodeSetInstance(99, ref buff);
            // WriteProperty of device 1234's Object_Identifier (75): device 99
            Assert.Equal(Bytes(0x81, 0x0A, 0x00, 0x1C, 0x01, 0x24, 0xFF, 0xFF, 0x00, 0xFF, 0x00, 0x25, buff[12], 0x0F,
                0x0C, Device1234, 0x19, 75, 0x3E, 0xC4, 0x02, 0x00, 0x00, 99, 0x3F), Frame(len, buff));
            // A simple ACK with the same invoke id maps back to the device that asked for the
            // write.
            Assert.Same(device, BACnetInvoke.GetObjectByInvoke(Bytes(0x81, 0x0A, 0x00, 0x09, 0x01, 0x00, 0x20, buff[12], 0x0F)));
        }

        [Fact]
        public void ReadObjectsListReadsTheObjectList()
        {
            BACnetDevice device = new BACnetDevice(1234, new BACNET_ADDRESS(), "127.0.0.2");
            byte[] buff = new byte[1500];
            int len = device.EncodeReadObjectsList(ref buff);
            // ReadProperty of Object_List (76), segmented response accepted
            Assert.Equal(Bytes(0x81, 0x0A, 0x00, 0x15, 0x01, 0x24, 0xFF, 0xFF, 0x00, 0xFF, 0x02, 0x25, buff[12], 0x0C,
                0x0C, Device1234, 0x19, 76), Frame(len, buff));
        }

        [Fact]
        public void TagNumbersOver14AndLengthsOver4TakeExtraOctets()
        {
            // Tag numbers 15 and 20 do not fit in the first octet, so the tag number moves to a
            // second octet. The double's 8-octet length does not fit either, so a length octet
            // follows, and only those two header octets are compared.
            Assert.Equal(new byte[] { 0xFE, 15 }, Encode(p => Bacdcode.encode_opening_tag(p, 15)));
            Assert.Equal(new byte[] { 0xFF, 20 }, Encode(p => Bacdcode.encode_closing_tag(p, 20)));
            Assert.Equal(new byte[] { 0x55, 8 }, Encode(p => Bacdcode.encode_application_double(p, 1.0)).Take(2));

            // Lengths up to 253 follow in one octet, 256 follows the marker 254 in two octets, and
            // 65536 follows the marker 255 in four octets.
            foreach (var tag in new[] {
                new { Octets = new byte[] { 0xFC, 20 }, Number = 20, Value = 4u },
                new { Octets = new byte[] { 0x75, 6 }, Number = 7, Value = 6u },
                new { Octets = new byte[] { 0x75, 254, 0x01, 0x00 }, Number = 7, Value = 256u },
                new { Octets = new byte[] { 0x75, 255, 0x00, 0x01, 0x00, 0x00 }, Number = 7, Value = 65536u } })
            {
                byte number;
                uint value;
                fixed (byte* p = tag.Octets)
                {
                    // Each decode must consume the whole array, extension octets included.
                    Assert.Equal(tag.Octets.Length, Bacdcode.decode_tag_number_and_value(p, &number, &value));
                }
                Assert.Equal(tag.Number, number);
                Assert.Equal(tag.Value, value);
            }
        }

        [Fact]
        public void IntegersTakeTheFewestOctetsMostSignificantFirst()
        {
            // The first octet is context tag 1 with the value's length in its low bits. 200 fits
            // in one octet, 300 = 0x012C needs two, 70000 = 0x011170 needs three, and 0x01000000
            // needs four.
            foreach (var unsigned in new[] {
                new { Value = 200u, Octets = new byte[] { 0x19, 0xC8 } },
                new { Value = 300u, Octets = new byte[] { 0x1A, 0x01, 0x2C } },
                new { Value = 70000u, Octets = new byte[] { 0x1B, 0x01, 0x11, 0x70 } },
                new { Value = 0x01000000u, Octets = new byte[] { 0x1C, 0x01, 0x00, 0x00, 0x00 } } })
            {
                Assert.Equal(unsigned.Octets, Encode(p => Bacdcode.encode_context_unsigned(p, 1, unsigned.Value)));
                uint decoded;
                fixed (byte* p = unsigned.Octets)
                {
                    Assert.Equal(unsigned.Octets.Length, Bacdcode.decode_context_unsigned(p, 1, &decoded));
                }
                Assert.Equal(unsigned.Value, decoded);
            }

            Assert.Equal(new byte[] { 0x19, 0xFF }, Encode(p => Bacdcode.encode_context_signed(p, 1, -1)));
            // Signed values use two's complement in the fewest octets. -200 lies outside
            // -128..127, so it needs 0xFF38. -100000 is 0xFE7960, and int.MinValue takes all four
            // octets.
            Assert.Equal(new byte[] { 0x1A, 0xFF, 0x38 }, Encode(p => Bacdcode.encode_context_signed(p, 1, -200)));
            Assert.Equal(new byte[] { 0x1B, 0xFE, 0x79, 0x60 }, Encode(p => Bacdcode.encode_context_signed(p, 1, -100000)));
            Assert.Equal(new byte[] { 0x1C, 0x80, 0x00, 0x00, 0x00 }, Encode(p => Bacdcode.encode_context_signed(p, 1, int.MinValue)));
        }
    }
}
