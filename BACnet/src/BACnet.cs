/*
 * Builds BACnet/IP request frames and reads the replies to them. Encoders in BACnetObject and
 * BACnetDevice write into a byte array the caller supplies: first the four-octet BVLC header, then
 * the network control and destination fields, then the APDU header. They add tagged values through
 * Bacdcode, which rests on Bacint and Bacreal, and write the frame length into octets 2-3 last.
 * Each confirmed request takes an invoke id from BACnetInvoke, whose static list is shared by
 * every object. On receipt, BACnetInvoke.DecodeApduOffset checks the header and address fields and
 * finds where the APDU starts and where the frame ends; the decoders walk the tags from there.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BACnet
{
    /// <summary>
    /// Single-bit masks where BITn equals 1 shifted left by n. The code here uses BIT5 and BIT3 on
    /// the network control octet to tell whether destination and source fields follow, and BIT3 on
    /// a tag octet to tell a context tag from an application tag.
    /// </summary>
    public class Bits
    {
        public const UInt32 BIT0 = 0x00000001;
        public const UInt32 BIT1 = 0x00000002;
        public const UInt32 BIT2 = 0x00000004;
        public const UInt32 BIT3 = 0x00000008;
        public const UInt32 BIT4 = 0x00000010;
        public const UInt32 BIT5 = 0x00000020;
        public const UInt32 BIT6 = 0x00000040;
        public const UInt32 BIT7 = 0x00000080;
        public const UInt32 BIT8 = 0x00000100;
        public const UInt32 BIT9 = 0x00000200;
        public const UInt32 BIT10 = 0x00000400;
        public const UInt32 BIT11 = 0x00000800;
        public const UInt32 BIT12 = 0x00001000;
        public const UInt32 BIT13 = 0x00002000;
        public const UInt32 BIT14 = 0x00004000;
        public const UInt32 BIT15 = 0x00008000;
        public const UInt32 BIT16 = 0x00010000;
        public const UInt32 BIT17 = 0x00020000;
        public const UInt32 BIT18 = 0x00040000;
        public const UInt32 BIT19 = 0x00080000;
        public const UInt32 BIT20 = 0x00100000;
        public const UInt32 BIT21 = 0x00200000;
        public const UInt32 BIT22 = 0x00400000;
        public const UInt32 BIT23 = 0x00800000;
        public const UInt32 BIT24 = 0x01000000;
        public const UInt32 BIT25 = 0x02000000;
        public const UInt32 BIT26 = 0x04000000;
        public const UInt32 BIT27 = 0x08000000;
        public const UInt32 BIT28 = 0x10000000;
        public const UInt32 BIT29 = 0x20000000;
        public const UInt32 BIT30 = 0x40000000;
        public const UInt32 BIT31 = 0x80000000;
    }
}
namespace BACnet
{
    /// <summary>
    /// Primitives for BACnet tags and values, all working on raw pointers. Each encoder returns the
    /// number of octets it wrote, so callers chain them by adding the result to a running offset.
    /// Nothing here checks bounds, so the caller must provide room for the largest encoding: five
    /// octets of tag plus the content.
    /// </summary>
    unsafe class Bacdcode
    {
        //return true if octet is extended tag number
        //bit2: Extended Tag Number 1 if tag number extended, 0 if tag number < 15
        private static bool IS_EXTENDED_TAG_NUMBER(byte x) { return (((x) & 0xF0) == 0xF0); }

        //return true if octet is extended value
        //bit2: Extended value 1 if extended value, 0 if value in lvt bits
        private static bool IS_EXTENDED_VALUE(byte x) { return (((x) & 0x07) == 5); }

        //return true if octet is a context tag
        //bit3: 0 if Application Tag, 1 if Context-Specific
        private static bool IS_CONTEXT_SPECIFIC(byte x) { return (((x) & 0x8) == 8); }

        /// <summary>
        /// Opening and closing tags are marked by 6 and 7 in the low three bits of the tag octet.
        /// IS_EXTENDED_VALUE tests for 5, so the three tests never match the same octet.
        /// </summary>
        private static bool IS_OPENING_TAG(byte x) { return (((x) & 7) == 6); }
        private static bool IS_CLOSING_TAG(byte x) { return (((x) & 7) == 7); }

        /// <summary>
        /// The first octet holds the tag number in the high nibble, the class in bit 3 and the
        /// length or value in the low three bits. Any tag-number octet and length octets follow it.
        /// Example: tag 20, context, length 300 gives 0xFD (0xF0|0x08|5), then 20, then 254, then
        /// 0x01 0x2C, and the method returns 5.
        /// </summary>
        private static int encode_tag(byte* apdu, byte tag_number, bool context_specific,
                uint len_value_type)
        {
            int len = 1;        //length of bacnet tag
            *apdu = 0;
            if (context_specific)
            {
                *apdu = 1 << 3;
            }
            // Numbers 0-14 fit in the nibble. The nibble value 15 (0xF0) is reserved to mean that
            // the real number is in the next octet, so tag numbers 15-255 take two octets.
            if (tag_number <= 14)
            {   //fits in a nibble
                *apdu |= (byte)(tag_number << 4);
            }
            else
            {
                *apdu |= 0xF0;
                *(apdu + 1) = tag_number;
                len++;          //tag is 2 octets long
            }
            if (len_value_type <= 4)
            {   //small enough to fit in the len_value bit
                *apdu |= (byte)len_value_type;
            }
            else
            {   //larger than 4 requires an extra octet
                *apdu |= 5;
                // The one-octet form stops at 253 because the octet values 254 and 255 mark a
                // 16-bit or a 32-bit length that follows.
                if (len_value_type <= 253)
                {   //fits in extra octet
                    *(apdu + len++) = (byte)len_value_type;
                }
                else if (len_value_type <= 0xFFFF)
                {   //has to be 16 bits long (up to 65535)
                    *(apdu + len++) = 254;
                    len += Bacint.encode_unsigned16(&apdu[len], (ushort)len_value_type);
                }
                else
                {   //has to be 32-bits long (up to 4294967295)
                    *(apdu + len++) = 255;
                    len += Bacint.encode_unsigned32(&apdu[len], len_value_type);
                }
            }

            // The count covers only the tag and its length octets, never the content. Callers add
            // the content length to it separately.
            return len;
        }

        /* from clause 20.2.3 */
        private static int encode_bacnet_unsigned(byte* apdu, uint value)
        {
            // Writes the value in as few big-endian octets as it needs, from 1 to 4. Example: 300
            // is below 65536, so it becomes two octets, 0x01 0x2C. encode_context_unsigned and
            // encode_context_enumerated use the same thresholds, so the length they put in the tag
            // always matches what this method writes.
            int len = 0;        /* return value */

            /* length of an unsigned integer is determined by its value */
            if (value < 256)
            {
                *apdu = (byte)value;
                len = 1;
            }
            else if (value < 65536)
            {
                len = Bacint.encode_unsigned16(&apdu[0], (ushort)value);
            }
            else if (value < 0x1000000)
            {
                len = Bacint.encode_unsigned24(&apdu[0], value);
            }
            else
            {
                len = Bacint.encode_unsigned32(&apdu[0], value);
            }

            return len;
        }

        //BACNET_OBJECT_ID:
        //All standard and proprietary object types are represented as a 10-bit number.
        //Instance numbers shall be in the range 0 to 4194303 (octal 17777777) inclusive
        //ASHRAE reserves the right to define object types in the 128-1023 range
        //Object types 128-1023 may be defined by the manufacturer as proprietary object types
        private static int encode_bacnet_object_id(byte* apdu, int object_type,
                uint instance)
        {
            // An object id is packed into one 32-bit word: the type sits in the top 10 bits and
            // the instance in the low 22, always 4 octets.
            uint value = 0;
            uint type = 0;
            int len = 0;

            /* Encode the BACnet Object ID property data type. */
            type = (uint)object_type;
            // The masks drop higher bits without any error: instance 4194304 (0x400000) becomes 0,
            // and type 1024 becomes 0. Example: type 8 with instance 1234 gives 0x020004D2.
            value = ((type & 0x3FF) << 22) | (instance & 0x3FFFFF);
            len = Bacint.encode_unsigned32(&apdu[0], value);

            return len;
        }

        /* encode BACnet enumerated value */
        private static int encode_bacnet_enumerated(byte* apdu, uint value)
        {
            // Enumerated values use the same minimal unsigned form, so 77 becomes the single octet
            // 0x4D.
            return encode_bacnet_unsigned(apdu, value);
        }

        //from clause 20.2.5 
        private static int encode_bacnet_signed(byte* apdu, int value)
        {
            // Picks the fewest two's-complement octets that hold the value. Example: -129 is
            // outside the range -128..127, so it takes two octets, 0xFF 0x7F.
            int len = 0;

            if ((value >= -128) && (value < 128))
            {
                // Casting to char keeps the low 16 bits, and encode_signed8 then keeps the low 8,
                // so -1 is written as 0xFF.
                len = Bacint.encode_signed8(&apdu[0], (char)value);
            }
            else if ((value >= -32768) && (value < 32768))
            {
                len = Bacint.encode_signed16(&apdu[0], (short)value);
            }
            else if ((value > -8388608) && (value < 8388608))
            {
                // The lower bound is strict, so -8388608 itself falls through to four octets.
                // encode_context_signed uses the same comparison, so tag and content stay the same
                // length.
                len = Bacint.encode_signed24(&apdu[0], value);
            }
            else
            {
                len = Bacint.encode_signed32(&apdu[0], value);
            }

            return len;
        }

        public static int decode_tag_number_and_value(byte* apdu, byte* tag_number, uint* value)
        {
            // Reads the tag number first, because an extended tag number moves the length octets
            // one place further along. The low three bits of *apdu still tell which length form
            // follows.
            int len = decode_tag_number(apdu, tag_number);
            if (IS_EXTENDED_VALUE(*apdu))
            {   //additional octets for extended value
                ushort value16;
                // Low bits 5 mean the length is in the next octet, or that the octet is a marker:
                // 255 announces four more octets and 254 announces two. Example: 0x75 0xFE 0x01
                // 0x2C reads length 300 and returns len 4.
                if (apdu[len] == 255)
                {
                    len++;
                    uint value32;
                    len += Bacint.decode_unsigned32(&apdu[len], &value32);
                    if (value != null)
                    {
                        *value = value32;
                    }
                }
                else if (apdu[len] == 254)
                {
                    len++;
                    len += Bacint.decode_unsigned16(&apdu[len], &value16);
                    if (value != null)
                    {
                        *value = value16;
                    }
                }
                else
                {
                    // Any other value of that octet (0-253) is the length itself, which takes one
                    // octet, so the result is 2 for a one-octet tag.
                    if (value != null)
                    {
                        *value = apdu[len];
                    }
                    len++;
                }
            }
            else if (IS_OPENING_TAG(*apdu))
            {
                if (value != null)
                {
                    *value = 0;
                }
            }
            else if (IS_CLOSING_TAG(*apdu))
            {
                if (value != null)
                {
                    *value = 0;
                }
            }
            else
            {   
                // When the low bits are 0-4 they are returned as they stand. For an application
                // boolean this is the boolean itself and not a length, so callers must not skip
                // that many octets.
                if (value != null)
                {
                    *value = (uint)(*apdu & 0x07);
                }      //which could in fact be data
            }
            return len;
        }

        /// <summary>
        /// Packs the maximum number of segments into the high nibble and the maximum APDU size into
        /// the low nibble, by picking the first range that fits. Example: (4, 1476) gives 0x20 |
        /// 0x05 = 0x25, the value every request here sends.
        /// </summary>
        public static byte encode_max_segs_max_apdu(int max_segs, int max_apdu)
        {
            byte octet = 0;
            if (max_segs < 2)
            {
                octet = 0;
            }
            else if (max_segs < 4)
            {
                octet = 0x10;
            }
            else if (max_segs < 8)
            {
                octet = 0x20;
            }
            else if (max_segs < 16)
            {
                octet = 0x30;
            }
            else if (max_segs < 32)
            {
                octet = 0x40;
            }
            else if (max_segs < 64)
            {
                octet = 0x50;
            }
            else if (max_segs == 64)
            {
                octet = 0x60;
            }
            else
            {
                octet = 0x70;
            }
            // A max_apdu above 1476 matches no branch, so the low nibble stays 0, the same as for
            // 50 or less.
            if (max_apdu <= 50)
            {
                octet |= 0;
            }
            else if (max_apdu <= 128)
            {
                octet |= 0x1;
            }
            else if (max_apdu <= 206)
            {
                octet |= 0x2;
            }
            else if (max_apdu <= 480)
            {
                octet |= 0x3;
            }
            else if (max_apdu <= 1024)
            {
                octet |= 0x4;
            }
            else if (max_apdu <= 1476)
            {
                octet |= 0x5;
            }

            return octet;
        }

        public static int encode_context_null(byte* apdu, byte tag_number)
        {
            // A null has no content octets, so the result is only the tag, for example 0x28 for
            // tag 2.
            return (encode_tag(apdu, tag_number, true, 0));
        }

        public static int encode_context_boolean(byte* apdu, byte tag_number, bool boolean_value)
        {
            // A context boolean carries its value in one content octet, unlike the application
            // form. Example: tag 0 with true gives 0x09 0x01, len 2.
            int len = 0;

            len = encode_tag(apdu, tag_number, true, 1);
            if (boolean_value)
            {
                apdu[len] = 1;
            }
            else
            {
                apdu[len] = 0;
            }
            len++;

            return len;
        }

        public static int encode_application_boolean(byte* apdu, bool boolean_value)
        {
            // An application boolean has no content octet: the value 0 or 1 goes in the tag's low
            // bits, giving 0x10 or 0x11 and a result of 1.
            int len = 0;
            uint len_value = 0;

            if (boolean_value)
            {
                len_value = 1;
            }
            len = encode_tag(apdu, (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_BOOLEAN, false, len_value);

            return len;
        }

        public static int encode_context_unsigned(byte* apdu, byte tag_number, uint value)
        {
            // The content length is worked out first because the tag, which comes before the
            // content, has to carry it. Example: tag 0 with value 300 gives 0x0A 0x01 0x2C, len 3.
            int len = 0;

            if (value < 256)
            {
                len = 1;
            }
            else if (value < 65536)
            {
                len = 2;
            }
            else if (value < 0x1000000)
            {
                len = 3;
            }
            else
            {
                len = 4;
            }

            len = encode_tag(apdu, tag_number, true, (uint)len);
            len += encode_bacnet_unsigned(&apdu[len], value);

            return len;
        }

        private static int decode_unsigned(byte* apdu, uint len_value, uint* value)
        {
            // Reads len_value big-endian octets into *value and returns len_value, so the caller
            // advances by exactly the length the tag declared.
            ushort value16 = 0;

            if (value != null)
            {
                switch (len_value)
                {
                    case 1:
                        *value = *apdu;
                        break;
                    case 2:
                        Bacint.decode_unsigned16(&apdu[0], &value16);
                        *value = value16;
                        break;
                    case 3:
                        Bacint.decode_unsigned24(&apdu[0], value);
                        break;
                    case 4:
                        Bacint.decode_unsigned32(&apdu[0], value);
                        break;
                    // A length other than 1-4 stores 0 but still returns len_value, so the caller
                    // skips the content instead of reading it. A null value pointer writes nothing
                    // and also returns len_value.
                    default:
                        *value = 0;
                        break;
                }
            }

            return (int)len_value;
        }

        public static int decode_context_unsigned(byte* apdu, byte tag_number, uint* value)
        {
            uint len_value;
            // Returns the octets used by the tag plus the content, or -1 when the octet at apdu is
            // not a context tag with this number. In that case nothing is read and *value is left
            // as it was.
            int len = 0;

            if (decode_is_context_tag(&apdu[len], tag_number))
            {
                len += decode_tag_number_and_value(&apdu[len], &tag_number, &len_value);
                len += decode_unsigned(&apdu[len], len_value, value);
            }
            else
            {
                len = -1;
            }

            return len;
        }

        public static int encode_application_unsigned(byte* apdu, uint value)
        {
            // The value is written first at apdu[1] so its length is known before the tag. The tag
            // always fits in that single octet, since tag number 2 is below 15 and the length is
            // at most 4. Example: 300 gives 0x22 0x01 0x2C.
            int len = 0;

            /* assumes that the tag only consumes 1 octet */
            len = encode_bacnet_unsigned(&apdu[1], value);
            len += encode_tag(&apdu[0], (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_UNSIGNED_INT, false, (uint)len);

            return len;
        }

        public static int encode_context_signed(byte* apdu, byte tag_number, int value)
        {
            // Same length rule as encode_bacnet_signed, worked out ahead of time so it can go in
            // the tag. Example: tag 1 with -1 gives 0x19 0xFF.
            int len = 0;

            if ((value >= -128) && (value < 128))
            {
                len = 1;
            }
            else if ((value >= -32768) && (value < 32768))
            {
                len = 2;
            }
            else if ((value > -8388608) && (value < 8388608))
            {
                len = 3;
            }
            else
            {
                len = 4;
            }

            len = encode_tag(apdu, tag_number, true, (uint)len);
            len += encode_bacnet_signed(&apdu[len], value);

            return len;
        }

        public static int encode_application_signed(byte* apdu, int value)
        {
            // The same single-octet tag reasoning as encode_application_unsigned applies, with tag
            // number 3 and a length of 1-4.
            int len = 0;

            /* assumes that the tag only consumes 1 octet */
            len = encode_bacnet_signed(&apdu[1], value);
            len += encode_tag(&apdu[0], (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_SIGNED_INT, false, (uint)len);

            return len;
        }

        public static int encode_context_real(byte* apdu, byte tag_number, float value)
        {
            // A real is always 4 octets, which still fits in the low bits, so the tag takes one
            // octet for tag numbers 0-14.
            int len = 0;

            len = encode_tag(apdu, tag_number, true, 4);
            len += Bacreal.encode_bacnet_real(value, &apdu[len]);

            return len;
        }

        public static int encode_application_real(byte* apdu, float value)
        {
            int len = 0;

            // Application tag 4 with length 4 is the single octet 0x44, so the value starts at
            // apdu[1].
            len = Bacreal.encode_bacnet_real(value, &apdu[1]);
            len += encode_tag(&apdu[0], (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_REAL, false, (uint)len);

            return len;
        }

        public static int encode_context_double(byte* apdu, byte tag_number, double value)
        {
            // Length 8 is above 4, so encode_tag adds a length octet and the tag is two octets for
            // tag numbers 0-14.
            int len = 0;

            len = encode_tag(apdu, tag_number, true, 8);
            len += Bacreal.encode_bacnet_double(value, &apdu[len]);

            return len;
        }

        public static int encode_application_double(byte* apdu, double value)
        {
            int len = 0;

            // The value starts at apdu[2] because the tag here is always two octets: 0x55 (tag 5,
            // extended length) followed by 0x08.
            len = Bacreal.encode_bacnet_double(value, &apdu[2]);
            len += encode_tag(&apdu[0], (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_DOUBLE, false, (uint)len);

            return len;
        }

        public static int encode_context_enumerated(byte* apdu, byte tag_number, uint value)
        {
            // Example: tag 0 with value 77 (PROP_OBJECT_NAME) gives 0x09 0x4D. Every property id
            // in BACNET_PROPERTY_ID is below 256, so each one encodes in 2 octets this way.
            int len = 0;

            if (value < 256)
            {
                len = 1;
            }
            else if (value < 65536)
            {
                len = 2;
            }
            else if (value < 0x1000000)
            {
                len = 3;
            }
            else
            {
                len = 4;
            }

            len = encode_tag(apdu, tag_number, true, (uint)len);
            len += encode_bacnet_enumerated(&apdu[len], value);

            return len;
        }

        public static int encode_application_enumerated(byte* apdu, uint value)
        {
            int len = 0;

            /* assumes that the tag only consumes 1 octet */
            len = encode_bacnet_enumerated(&apdu[1], value);
            len += encode_tag(&apdu[0], (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_ENUMERATED, false, (uint)len);

            return len;
        }

        public static int decode_enumerated(byte* apdu, uint len_value, uint* value)
        {
            uint new_value = 0;
            int len = 0;

            // This is decode_unsigned through a local, so a null value pointer is allowed and the
            // return value is still len_value.
            len = decode_unsigned(apdu, len_value, &new_value);
            if (value != null)
            {
                *value = new_value;
            }

            return len;
        }

        public static int decode_context_enumerated(byte* apdu, byte tag_value, uint* value)
        {
            // Returns -1 without reading anything when the tag is not context tag tag_value.
            // Otherwise the result is the tag length plus the content length.
            int len = 0;

            if (decode_is_context_tag(&apdu[len], tag_value))
            {
                byte tag_number = 0;
                uint len_value = 0;
                len += decode_tag_number_and_value(&apdu[len], &tag_number, &len_value);
                len += decode_enumerated(&apdu[len], len_value, value);
            }
            else
            {
                len = -1;
            }

            return len;
        }

        /* from clause 20.2.9 */
        public static int decode_character_string(byte* apdu, uint len_value, char* char_string)
        {
            // Keeps the copy inside a 514-char target: at most 512 octets are considered, so at
            // most 511 characters are written.
            if (len_value > (514 - 2))
            {
                len_value = (514 - 2);
            }
            // The first content octet is the character set and is skipped. Each later octet
            // becomes one char with the same code value. Example: len_value 7 copies 6 characters.
            for (int i = 0; i < ((int)len_value - 1); i++)
            {
                char_string[i] = (char)apdu[1 + i];
            }

            // The result counts the character set octet, so the string length is the result minus
            // one. When len_value was clamped, the result can be smaller than the real content
            // length.
            return (int)len_value;
        }

        //BACNET_OBJECT_ID:
        //All standard and proprietary object types are represented as a 10-bit number. Instance numbers shall be
        //in the range 0 to 4194303 (Octal 17777777) inclusive
        //ASHRAE reserves the right to define object types in the 128-1023 range
        //Object types 128-1023 may be defined by the manufacturer as proprietary object types
        public static int decode_object_id(byte* apdu, ushort* object_type, uint* instance)
        {
            // Reads only the 4 content octets, with no tag, so the caller must already be past the
            // tag. Example: 0x020004D2 gives type 8 and instance 1234.
            uint value = 0;
            int len = 0;

            len = Bacint.decode_unsigned32(apdu, &value);
            *object_type = (ushort)((value >> 22) & 0x3FF);
            *instance = value & 0x3FFFFF;

            return len;
        }

        public static int encode_context_object_id(byte* apdu, byte tag_number,
                ushort object_type, uint instance)
        {
            // Example: tag 0, type 8, instance 1234 gives 0x0C 0x02 0x00 0x04 0xD2, len 5.
            int len = 0;

            len = encode_tag(apdu, tag_number, true, 4);
            len += encode_bacnet_object_id(&apdu[len], object_type, instance);

            return len;
        }

        public static int decode_context_object_id(byte* apdu, byte tag_number,
                ushort* object_type, uint* instance)
        {
            int len = 0;

            // On a match, len is set to the size of the tag-number octets alone (1 or 2). The
            // object id is then read right after them as 4 octets, and the result is that size
            // plus 4.
            if (decode_is_context_tag_with_length(&apdu[len], tag_number, &len))
            {
                len += decode_object_id(&apdu[len], object_type, instance);
            }
            else
            {
                len = -1;
            }

            return len;
        }

        public static int encode_application_object_id(byte* apdu, int object_type, uint instance)
        {
            // The value is written at apdu[1] because application tag 12 with length 4 is the
            // single octet 0xC4.
            int len = 0;

            len = encode_bacnet_object_id(&apdu[1], object_type, instance);
            len += encode_tag(apdu, (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_OBJECT_ID, false, (uint)len);

            return len;
        }

        public static int encode_opening_tag(byte* apdu, byte tag_number)
        {
            // Writes a context tag with low bits 6 and no content. Example: tag 1 gives 0x1E, and
            // tag 3 gives 0x3E.
            int len = 1;            //length of tag
            *apdu = 1 << 3;
            if (tag_number <= 14)
            {   //fits in a nibble
                *apdu |= (byte)(tag_number << 4);
            }
            else
            {
                *apdu |= 0xF0;
                *(apdu + 1) = tag_number;
                len++;
            }
            *apdu |= 6;
            return len;
        }

        public static int encode_closing_tag(byte* apdu, byte tag_number)
        {
            // Same layout with low bits 7: tag 1 gives 0x1F and tag 3 gives 0x3F. Each opening tag
            // must be followed later by the closing tag with the same number.
            int len = 1;            //length of tag
            *apdu = 1 << 3;
            if (tag_number <= 14)
            {   //fits in a nibble
                *apdu |= (byte)(tag_number << 4);
            }
            else
            {
                *apdu |= 0xF0;
                *(apdu + 1) = tag_number;
                len++;
            }
            *apdu |= 7;
            return len;
        }

        /* return the length of the apdu encoded */
        public static int decode_tag_number(byte* apdu, byte* tag_number)
        {
            // Returns 2 when the high nibble is 0xF, because the tag number is then the next
            // octet. Otherwise it returns 1 and the number is the high nibble. A null tag_number
            // is allowed.
            int len = 1;            //length of tag
            if (IS_EXTENDED_TAG_NUMBER(*apdu))
            {   //extended tag
                if (tag_number != null)
                {
                    *tag_number = *(apdu + 1);        //Tag extension
                }
                len++;
            }
            else
            {
                if (tag_number != null)
                {
                    *tag_number = (byte)(*apdu >> 4);     //Tag
                }
            }

            return len;
        }

        public static bool decode_is_opening_tag_number(byte* apdu, byte tag_number)
        {
            byte my_tag_number;

            decode_tag_number(apdu, &my_tag_number);

            // The class bit is not tested here, and the low bits must be 6. Callers pass the tag
            // number they just decoded, so this tells opening tags apart from other tags.
            return (IS_OPENING_TAG(*apdu) && (my_tag_number == tag_number));
        }

        public static bool decode_is_closing_tag_number(byte* apdu, byte tag_number)
        {
            byte my_tag_number;

            decode_tag_number(apdu, &my_tag_number);

            return (IS_CLOSING_TAG(*apdu) && (my_tag_number == tag_number));
        }

        public static bool decode_is_context_tag(byte* apdu, byte tag_number)
        {
            byte my_tag_number = 0;

            // True only for a context-class tag with exactly this number. Callers use it as the
            // guard before reading a context value.
            decode_tag_number(apdu, &my_tag_number);

            return ((IS_CONTEXT_SPECIFIC(*apdu)) && (my_tag_number == tag_number));
        }

        public static bool decode_is_context_tag_with_length(byte* apdu, byte tag_number, int* tag_length)
        {
            byte my_tag_number = 0;

            *tag_length = decode_tag_number(apdu, &my_tag_number);

            return ((IS_CONTEXT_SPECIFIC(*apdu)) && (my_tag_number == tag_number));
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// A network number and a MAC of any length. An empty MAC together with network 0xFFFF is what
    /// a default instance holds.
    /// </summary>
    [Serializable]
    public class BACNET_ADDRESS
    {
        public byte[] mac;
        public ushort net;      /* BACnet network number; */

        public BACNET_ADDRESS()
        {
            // The empty MAC gives a length octet of 0 when the object is encoded as a destination,
            // and it is what DecodeIAm keeps when a frame has no source.
            mac = new byte[0];
            net = 0xFFFF;       //broadcast network
        }

        public BACNET_ADDRESS(byte[] m, ushort n)
        {
            mac = m;
            net = n;
        }

        //0=Header 1=Type 2-3=Len 4NetV 5NetCont 6&7SrcNet 8SrcLen 9..SrcMac 10Hop 
        //11..12DstNet 13DstMacLen 14..DstMac 16..17 UDP Content
        public static unsafe int DecodeAddress(byte* BIPbuff, ref BACNET_ADDRESS dst, ref BACNET_ADDRESS src)
        {
            // BIPbuff points at the network control octet. The method returns the offset of the
            // APDU measured from it. Example: control 0x20, DNET 0xFFFF, DLEN 0 and hop 0xFF give
            // 5, so an APDU that follows control at frame index 5 starts at index 10.
            int i = 1;
            if ((*BIPbuff & Bits.BIT5) != 0)
            {
                dst.net = (ushort)((BIPbuff[i] << 8) + BIPbuff[i + 1]);
                i += 2;
                int dlen = BIPbuff[i];
                i++;
                // DLEN sets how many MAC octets are copied. Nothing here checks them against the
                // buffer, which is why BACnetInvoke.AddressFits runs first.
                dst.mac = new byte[dlen];
                for (dlen = 0; dlen < dst.mac.Length; dlen++)
                {
                    dst.mac[dlen] = BIPbuff[i++];
                }
            }
            if ((*BIPbuff & Bits.BIT3) != 0)
            {
                src.net = (ushort)((BIPbuff[i] << 8) + BIPbuff[i + 1]);
                i += 2;
                int slen = BIPbuff[i];
                i++;
                src.mac = new byte[slen];
                for (slen = 0; slen < src.mac.Length; slen++)
                {
                    src.mac[slen] = BIPbuff[i++];
                }
            }
            // When a destination is present, a hop count octet follows both specifiers and is
            // skipped so that i lands on the APDU.
            if ((*BIPbuff & Bits.BIT5) != 0)
            {
                i++;
            }
            return i;
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// An object on a remote device, together with the address its requests are sent to. Its encode
    /// and decode methods form the request and reply pair of ReadPropertyMultiple.
    /// </summary>
    public class BACnetObject
    {
        public BACNET_ADDRESS Address;

        /* enumerated type within the range of 0 - 1023 including
           proprietary values, and can be extended (see Clause 24) */
        public BACnet.BACNET_OBJECT_TYPE Type;

        public uint Instance; //22 bit 4194303
        public string Name;
        public string Description;

        /// <summary>
        /// Name and Description stay null until a reply has been decoded.
        /// </summary>
        public BACnetObject(BACnet.BACNET_OBJECT_TYPE type, uint instance, BACNET_ADDRESS addr)
        {
            this.Type = type;
            this.Instance = instance;
            this.Address = addr;
        }

        public virtual unsafe int EncodeReadPropertyMultiple(ref byte[] BIPbuff)
        {
            // The frame is built in place in BIPbuff, which must be long enough for 14 octets plus
            // the MAC plus 11 octets of service data. The length octets are skipped now and filled
            // in at the end.
            int len = 0;

            BIPbuff[len++] = 0x81;             //0
            BIPbuff[len++] = 0x0a;             //1
            len += 2;                          //2-3 Length
            BIPbuff[len++] = 0x01;             //4 NetVer
            // 0x24 sets BIT5, so DecodeAddress on the receiving side expects DNET, DLEN and DADR
            // after it. The address then comes from Address.
            BIPbuff[len++] = 0x24;             //5 NetCont
            BIPbuff[len++] = (byte)(Address.net >> 8);  //6-7 UDP Content
            BIPbuff[len++] = (byte)(Address.net);       //6-7 UDP Content
            BIPbuff[len++] = (byte)Address.mac.Length;  //8 Content
            for (int i = 0; i < Address.mac.Length; i++)
            {
                BIPbuff[len++] = Address.mac[i];        //9.. Content
            }
            BIPbuff[len++] = 0xff;     //Hops, Broadcast
            // This octet is the PDU type, confirmed request (0), with no flags set. The octets
            // that follow are the segments/APDU size octet, the invoke id and the service choice.
            BIPbuff[len++] = 0;
            BIPbuff[len++] = Bacdcode.encode_max_segs_max_apdu(4, 1476); //UDP Setting 
            // Getting the id here records this object in BACnetInvoke, so a reply that carries
            // this id can be mapped back to it. It also drops any earlier id the same object had.
            BIPbuff[len++] = BACnetInvoke.NextInvoke(this);     //Invoke Id
            BIPbuff[len++] = (byte)BacnetMessages.SERVICE_CONFIRMED.SERVICE_CONFIRMED_READ_PROP_MULTIPLE;

            fixed (byte* buff = &BIPbuff[0])
            {
                // Context tag 0 names the object to read, and opening tag 1 starts its list of
                // property references.
                len += Bacdcode.encode_context_object_id(&buff[len],
                    0, (ushort)this.Type, this.Instance);
                len += Bacdcode.encode_opening_tag(&buff[len], 1);

                //Keep Adding below to comply with Query
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACnet.BACNET_PROPERTY_ID.PROP_OBJECT_NAME);
                // Each property reference is context tag 0 with an enumerated id, two octets for
                // every id used here. New properties must go before the closing tag.
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACnet.BACNET_PROPERTY_ID.PROP_DESCRIPTION);

                len += Bacdcode.encode_closing_tag(&buff[len], 1);
            }

            // The length is written big-endian into octets 2-3 only after len is final. Example:
            // with an empty MAC, the header (10) plus the APDU header (4), object id (5), tags (2)
            // and two properties (4) make 25, written as 0x00 0x19.
            BIPbuff[2] = (byte)(len >> 8);
            BIPbuff[3] = (byte)len;

            return len;
        }

        /// <summary>
        /// Reads a ReadPropertyMultiple complex ACK: sets Name and Description from it and returns
        /// each property that it answers with a character string. A property answered with an
        /// error, or not answered, leaves its field as it was.
        /// </summary>
        public virtual unsafe Dictionary<BACNET_PROPERTY_ID, string> DecodeReadPropertyMultiple(byte[] BIPbuff)
        {
            // The dictionary is returned empty when the frame is not a BACnet/IP frame whose APDU
            // is a ReadPropertyMultiple complex ACK.
            Dictionary<BACNET_PROPERTY_ID, string> values = new Dictionary<BACNET_PROPERTY_ID, string>();
            BACNET_ADDRESS src = new BACNET_ADDRESS();
            int limit;
            // limit is the smaller of the declared BVLC length and the array length. Every read
            // below is checked against it, not against BIPbuff.Length.
            int s = BACnetInvoke.DecodeApduOffset(BIPbuff, ref src, out limit);
            if (s < 0)
            {
                return values;
            }
            // 514 chars is enough for the 511 that decode_character_string can write after its
            // clamp.
            char* text = stackalloc char[514];
            fixed (byte* buff = &BIPbuff[0])
            {
                //APDU: Complex ACK, Invoke Id, Service
                if (s + 3 > limit ||
                    buff[s] != (byte)BacnetMessages.PDU_TYPE.PDU_TYPE_COMPLEX_ACK ||
                    buff[s + 2] != (byte)BacnetMessages.SERVICE_CONFIRMED.SERVICE_CONFIRMED_READ_PROP_MULTIPLE)
                {
                    return values;
                }
                s += 3;

                //Depth 1: inside the list of results [1]; depth 2: inside a value [4] or an error [5]
                int depth = 0;
                uint property = 0;
                while (s < limit)
                {
                    byte tag_number;
                    uint len_value;
                    // Bit 3 separates context tags from application tags. The same tag number
                    // means different things in each class, so every test below checks both.
                    bool context = (buff[s] & Bits.BIT3) != 0;
                    int len = Bacdcode.decode_tag_number_and_value(&buff[s], &tag_number, &len_value);
                    if (context && Bacdcode.decode_is_opening_tag_number(&buff[s], tag_number))
                    {
                        depth++;
                        len_value = 0;
                    }
                    else if (context && Bacdcode.decode_is_closing_tag_number(&buff[s], tag_number))
                    {
                        depth--;
                        len_value = 0;
                    }
                    else if (!context && tag_number == (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_BOOLEAN)
                    {
                        // The boolean value lives in the tag, so no content octets follow it and
                        // none may be skipped.
                        len_value = 0;  //the value is in the tag
                    }
                    // int plus uint is computed as long in C#, so a 32-bit length taken from the
                    // frame cannot wrap around. Content that would run past limit ends the walk
                    // without reading it.
                    if (s + len + len_value > limit)
                    {
                        break;
                    }
                    // At depth 1, context tag 2 is the property id. It is kept in property for the
                    // value that follows. A context tag 3 at this depth is skipped like any other
                    // content.
                    if (context && depth == 1 && tag_number == 2)
                    {
                        Bacdcode.decode_enumerated(&buff[s + len], len_value, &property);
                    }
                    else if (!context && depth == 2 && len_value > 0 &&
                        tag_number == (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_CHARACTER_STRING)
                    {
                        // Only an application character string directly inside the [4] or [5] tags
                        // is taken. Strings nested deeper, and any other value types, are skipped.
                        int chars = Bacdcode.decode_character_string(&buff[s + len], len_value, text);
                        // chars - 1 drops the character set octet. Example: length 7 gives six
                        // characters. If the same property appears more than once, the later
                        // string replaces the earlier.
                        values[(BACNET_PROPERTY_ID)property] = new string(text, 0, chars - 1);
                    }
                    // Each tag, whether used or not, advances s past its header and content, so
                    // the walk stays in step with the encoding.
                    s += len + (int)len_value;
                }
            }

            string value;
            // Fields change only when the reply held a string for that property. A missing
            // property leaves the old value in place.
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_OBJECT_NAME, out value))
            {
                this.Name = value;
            }
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_DESCRIPTION, out value))
            {
                this.Description = value;
            }
            return values;
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// A BACnet device object, found through Who-Is and I-Am and then queried for its identity
    /// strings and its object list.
    /// </summary>
    public class BACnetDevice : BACnetObject
    {
        public string Vendor;   //Initialized with VendorList
        public string Model;    //Initialized with ModelList
        public string Firmware;
        public string Software;

        public string IP;       //UserTo store Full Detail like Connection
        public ArrayList Objects;

        /// <summary>
        /// The frame is a fixed 12 octets that needs no address. BIPbuff must hold at least 12. No
        /// instance range is sent, so the request is not limited to any range of devices.
        /// </summary>
        public static int EncodeWhoIs(ref byte[] BIPbuff)
        {
            BIPbuff[0] = 0x81;        //BACnet/IP
            // BVLC function 0x0B is the broadcast form, unlike the 0x0A that the addressed
            // requests below use.
            BIPbuff[1] = 0x0B;
            BIPbuff[2] = 0;
            BIPbuff[3] = 12;            //Reservation includes 4 bytes in beginning
            BIPbuff[4] = 0x01;          //BACnet Network Layer Protocol Data Unit : Network 
            // The 0x20 control announces a destination. DNET 0xFFFF with DLEN 0 means every
            // network, and the hop count that follows is the largest one.
            BIPbuff[5] = 0x20;          //DEST Set (Control)
            BIPbuff[6] = 0xFF;          //BACNET_BROADCAST_NETWORK : DNET
            BIPbuff[7] = 0xFF;          //Net
            BIPbuff[8] = 0;             //LEN  0 : Mac Address are in DNET
            BIPbuff[9] = 0xFF;          //HOP COUNT
            BIPbuff[10] = (byte)BacnetMessages.PDU_TYPE.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST;  //Application Layer : Unconfirmed Request
            BIPbuff[11] = (byte)BacnetMessages.SERVICE_UNCONFIRMED.SERVICE_UNCONFIRMED_WHO_IS;
            return 12;
        }

        /// <summary>
        /// Reads an I-Am into a new device; null for any other frame.
        /// </summary>
        public static unsafe BACnetDevice DecodeIAm(byte[] BIPbuff, string ip)
        {
            // When the frame carries no source specifier, src keeps network 0xFFFF and an empty
            // MAC. That default then becomes the device's Address and is used as the destination
            // of later requests.
            BACNET_ADDRESS src = new BACNET_ADDRESS();          //Kept when the frame has no source
            int limit;
            int s = BACnetInvoke.DecodeApduOffset(BIPbuff, ref src, out limit);
            // Both the unicast (0x0a) and the broadcast (0x0b) BVLC functions are accepted, since
            // an I-Am may come either way.
            if (s < 0 || (BIPbuff[1] != 0x0a && BIPbuff[1] != 0x0b))
            {
                return null;
            }
            fixed (byte* buff = &BIPbuff[0])
            {
                //APDU: Unconfirmed Request, I-Am, then the device's Object Identifier (tag and 4 octets)
                byte tag_number;
                uint len_value;
                // Seven octets are needed: the PDU type, the service, the one-octet tag 0xC4 and
                // the 4-octet object id. The fields of the I-Am that come after these are not
                // read.
                if (s + 7 > limit ||
                    buff[s] != (byte)BacnetMessages.PDU_TYPE.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST ||
                    buff[s + 1] != (byte)BacnetMessages.SERVICE_UNCONFIRMED.SERVICE_UNCONFIRMED_I_AM ||
                    Bacdcode.decode_tag_number_and_value(&buff[s + 2], &tag_number, &len_value) != 1 ||
                    tag_number != (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_OBJECT_ID || len_value != 4)
                {
                    return null;
                }
                ushort object_type;
                uint instance;
                Bacdcode.decode_object_id(&buff[s + 3], &object_type, &instance);
                // An I-Am whose object id has a type other than device is rejected even though it
                // is well formed.
                if (object_type != (ushort)BACNET_OBJECT_TYPE.OBJECT_DEVICE)
                {
                    return null;
                }
                // The new device keeps the source address and the caller's ip string. It has no
                // Name or Vendor yet.
                return new BACnetDevice(instance, src, ip);
            }
        }

        public override Dictionary<BACNET_PROPERTY_ID, string> DecodeReadPropertyMultiple(byte[] BIPbuff)
        {
            // The base walk fills the dictionary and sets Name and Description. This override then
            // copies four more strings from the same dictionary.
            Dictionary<BACNET_PROPERTY_ID, string> values = base.DecodeReadPropertyMultiple(BIPbuff);
            string value;
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_VENDOR_NAME, out value))
            {
                this.Vendor = value;
            }
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_MODEL_NAME, out value))
            {
                this.Model = value;
            }
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_FIRMWARE_REVISION, out value))
            {
                this.Firmware = value;
            }
            if (values.TryGetValue(BACNET_PROPERTY_ID.PROP_APPLICATION_SOFTWARE_VERSION, out value))
            {
                this.Software = value;
            }
            return values;
        }

        public BACnetDevice(uint instance, BACNET_ADDRESS addr, string ip)
            : base(BACNET_OBJECT_TYPE.OBJECT_DEVICE, instance, addr)
        {
            // The base constructor has already set Address. Software, Name and Description start
            // empty, while Vendor, Model and Firmware stay null until a reply sets them.
            this.Address = addr;
            this.Software = "";
            this.Name = "";
            this.Description = "";
            this.IP = ip;
            this.Objects = new ArrayList();
        }

        public unsafe int EncodeSetInstance(uint new_instance, ref byte[] BIPbuff)
        {
            // Builds a WriteProperty request that asks the device to change its own object
            // identifier to new_instance. Instance itself is not changed here.
            int len = 0;

            BIPbuff[len++] = 0x81; //0
            BIPbuff[len++] = 0x0a; //1
            len += 2;
            BIPbuff[len++] = 0x01; //NetVer
            BIPbuff[len++] = 0x24; //NetCont
            BIPbuff[len++] = (byte)(Address.net >> 8);  //UDP Content
            BIPbuff[len++] = (byte)(Address.net);       //UDP Content
            BIPbuff[len++] = (byte)Address.mac.Length; //Content
            for (int i = 0; i < Address.mac.Length; i++)
            {
                BIPbuff[len++] = Address.mac[i]; //Content
            }
            BIPbuff[len++] = 0xff; //Hops, Broadcast
            BIPbuff[len++] = 0;
            BIPbuff[len++] = Bacdcode.encode_max_segs_max_apdu(4, 1476); //UDP Setting 
            BIPbuff[len++] = BACnetInvoke.NextInvoke(this); //InvokeID
            BIPbuff[len++] = (byte)BacnetMessages.SERVICE_CONFIRMED.SERVICE_CONFIRMED_WRITE_PROPERTY;

            fixed (byte* buff = &BIPbuff[0])
            {
                len += Bacdcode.encode_context_object_id(&buff[len], 0,
                    (ushort)BACNET_OBJECT_TYPE.OBJECT_DEVICE,
                    Instance);

                // Property id 75 goes under context tag 1 as 0x19 0x4B. Context tag 3 then wraps
                // the new value in application form.
                len += Bacdcode.encode_context_enumerated(&buff[len], 1, (uint)BACNET_PROPERTY_ID.PROP_OBJECT_IDENTIFIER);

                len += Bacdcode.encode_opening_tag(&buff[len], 3);
                
                // Every field is set before the value is encoded. tag picks the object id branch
                // of bacapp_encode_data, and context_specific false gives the 0xC4 application
                // form.
                BACNET_APPLICATION_DATA_VALUE object_value;
                object_value.context_specific = false;
                object_value.context_tag = 0;
                object_value.tag = (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_OBJECT_ID;
                object_value.type.Object_Id.instance = new_instance;
                object_value.type.Object_Id.type = (uint)BACNET_OBJECT_TYPE.OBJECT_DEVICE;

                len += Bacapp.bacapp_encode_data(&buff[len], &object_value);

                len += Bacdcode.encode_closing_tag(&buff[len], 3);
            }

            // With an empty MAC the frame is 28 octets: 10 for the header, 4 for the APDU header,
            // then 5, 2, 1, 5 and 1.
            BIPbuff[2] = (byte)(len >> 8);
            BIPbuff[3] = (byte)len;

            return len;
        }

        public override unsafe int EncodeReadPropertyMultiple(ref byte[] BIPbuff)
        {
            // Same layout as the base request, but for a device: six property references at 2
            // octets each. With an empty MAC the total is 33 octets.
            int len = 0;

            BIPbuff[len++] = 0x81;             //0
            BIPbuff[len++] = 0x0a;             //1
            len += 2;                          //2-3 Length
            BIPbuff[len++] = 0x01;             //4 NetVer
            BIPbuff[len++] = 0x24;             //5 NetCont
            BIPbuff[len++] = (byte)(Address.net >> 8);  //6-7 UDP Content
            BIPbuff[len++] = (byte)(Address.net);       //6-7 UDP Content
            BIPbuff[len++] = (byte)Address.mac.Length;        //8 Content
            for (int i = 0; i < Address.mac.Length; i++)
            {
                BIPbuff[len++] = Address.mac[i]; //9.. Content
            }
            BIPbuff[len++] = 0xff;     //Hops, Broadcast
            BIPbuff[len++] = 0;
            BIPbuff[len++] = Bacdcode.encode_max_segs_max_apdu(4, 1476);     //UDP Setting 
            BIPbuff[len++] = BACnetInvoke.NextInvoke(this);  //Invoke Id
            BIPbuff[len++] = (byte)BacnetMessages.SERVICE_CONFIRMED.SERVICE_CONFIRMED_READ_PROP_MULTIPLE;

            fixed (byte* buff = &BIPbuff[0])
            {
                len += Bacdcode.encode_context_object_id(&buff[len],
                    0, (ushort)BACNET_OBJECT_TYPE.OBJECT_DEVICE, this.Instance);
                len += Bacdcode.encode_opening_tag(&buff[len], 1);

                //Keep Adding below to comply with Query
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_OBJECT_NAME);
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_VENDOR_NAME);
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_MODEL_NAME);
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_FIRMWARE_REVISION);
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_APPLICATION_SOFTWARE_VERSION);
                len += Bacdcode.encode_context_enumerated(&buff[len], 0, (uint)BACNET_PROPERTY_ID.PROP_DESCRIPTION);

                len += Bacdcode.encode_closing_tag(&buff[len], 1);
            }

            BIPbuff[2] = (byte)(len >> 8);
            BIPbuff[3] = (byte)len;

            return len;
        }

        /// <summary>
        /// Requests the list of objects of the device.
        /// </summary>
        /// <param name="BIPbuff"></param>
        /// <returns></returns>
        public unsafe int EncodeReadObjectsList(ref byte[] BIPbuff)
        {
            // A ReadProperty request for PROP_OBJECT_LIST of this device. No array index is sent,
            // so the whole list is asked for.
            int len = 0;

            BIPbuff[len++] = 0x81;             //0
            BIPbuff[len++] = 0x0a;             //1
            len += 2;                          //2-3 Length
            BIPbuff[len++] = 0x01;             //4 NetVer
            BIPbuff[len++] = 0x24;             //5 NetCont
            BIPbuff[len++] = (byte)(Address.net >> 8);  //6-7 UDP Content
            BIPbuff[len++] = (byte)(Address.net);       //6-7 UDP Content
            BIPbuff[len++] = (byte)Address.mac.Length;        //8 Content
            for (int i = 0; i < Address.mac.Length; i++)
            {
                BIPbuff[len++] = Address.mac[i]; //9.. Content
            }
            BIPbuff[len++] = 0xff;     //Hops, Broadcast
            // 0x02 keeps PDU type 0 (confirmed request) and sets bit 1, which BACnet defines as
            // segmented response accepted. The other requests send 0.
            BIPbuff[len++] = 0x02;

            BIPbuff[len++] = Bacdcode.encode_max_segs_max_apdu(4, 1476);     //UDP Setting 
            BIPbuff[len++] = BACnetInvoke.NextInvoke(this);  //Invoke Id
            BIPbuff[len++] = (byte)BacnetMessages.SERVICE_CONFIRMED.SERVICE_CONFIRMED_READ_PROPERTY;

            fixed (byte* buff = &BIPbuff[0])
            {
                len += Bacdcode.encode_context_object_id(&buff[len],
                    0, (ushort)BACNET_OBJECT_TYPE.OBJECT_DEVICE, this.Instance);
                // ReadProperty uses context tag 1 for the property, where ReadPropertyMultiple
                // used tag 0. Example: 76 gives 0x19 0x4C.
                len += Bacdcode.encode_context_enumerated(&buff[len], 1, (uint)BACNET_PROPERTY_ID.PROP_OBJECT_LIST);
            }
            BIPbuff[2] = (byte)(len >> 8);
            BIPbuff[3] = (byte)len;

            return len;
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// Writes floats and doubles most significant octet first by reading their bytes through an
    /// overlaid struct.
    /// </summary>
    class Bacreal
    {
        /// <summary>
        /// Both fields start at offset 0, so byte_val shows the float's bytes as the host stores
        /// them.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Explicit)]
            private unsafe struct RealUnion
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public fixed byte byte_val[4];
            [System.Runtime.InteropServices.FieldOffset(0)]
            public float real_value;
        }

        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Explicit)]
            private unsafe struct DoubleUnion
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public fixed byte byte_val[8];
            [System.Runtime.InteropServices.FieldOffset(0)]
            public double double_value;
        }

        public static unsafe int encode_bacnet_real(float value, byte* apdu)
        {
            RealUnion real_value = new RealUnion();

            // The host byte order is reversed when copying, which gives network order on a
            // little-endian host. Example: 1.0f (0x3F800000) is written as 3F 80 00 00.
            real_value.real_value = value; 
            *(apdu + 0) = real_value.byte_val[3];
            *(apdu + 1) = real_value.byte_val[2];
            *(apdu + 2) = real_value.byte_val[1];
            *(apdu + 3) = real_value.byte_val[0];
            return 4;
        }

        public static unsafe int encode_bacnet_double(double value, byte* apdu)
        {
            DoubleUnion double_value = new DoubleUnion();

            // The same reversal over 8 octets. Example: 1.0 is written as 3F F0 00 00 00 00 00 00.
            double_value.double_value = value;
            *(apdu + 0) = double_value.byte_val[7];
            *(apdu + 1) = double_value.byte_val[6];
            *(apdu + 2) = double_value.byte_val[5];
            *(apdu + 3) = double_value.byte_val[4];
            *(apdu + 4) = double_value.byte_val[3];
            *(apdu + 5) = double_value.byte_val[2];
            *(apdu + 6) = double_value.byte_val[1];
            *(apdu + 7) = double_value.byte_val[0];
            return 8;
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// Maps invoke ids 1-255 to the objects that sent requests. The list is static, so all objects
    /// in the process share one id space.
    /// </summary>
    public class BACnetInvoke
    {
        static ArrayList invokes = new ArrayList();
        /// <summary>
        /// One outstanding request: the id sent in the frame and the object that sent it.
        /// </summary>
        class Invoke
        {
            public byte invoke_id;
            public BACnetObject bacnet_object;

            public Invoke(byte i, BACnetObject obj)
            {
                this.invoke_id = i;
                this.bacnet_object = obj;
            }
        }

        /* create the next invokeid for this device */
        public static byte NextInvoke(BACnetObject obj)
        {
            //Remove previous for same object
            foreach (Invoke invoke in BACnetInvoke.invokes)
            {
                // Each object keeps at most one entry, so only its latest request can be matched
                // to a reply. The loop breaks right after Remove, so the enumeration does not go
                // on over the changed list.
                if (invoke.bacnet_object == obj)
                {
                    BACnetInvoke.invokes.Remove(invoke);
                    break;
                }
            }

            byte newid = 1;
            // Ids are unique, so fewer than 255 entries leaves at least one id in 1-255 free, and
            // the search below always stops before the byte counter wraps back to 0.
            if (BACnetInvoke.invokes.Count < (byte.MaxValue))
            {
                bool inUse;
                // Takes the lowest free id. Example: if 1, 2 and 3 are held and the owner of 2
                // asks again, 2 is removed above and handed out again.
                for (newid = 1; newid <= byte.MaxValue; newid++)
                {
                    inUse = false;
                    foreach (Invoke invoke in BACnetInvoke.invokes)
                    {
                        if (invoke.invoke_id == newid)
                        {
                            inUse = true;
                            break;
                        }
                    }
                    if (!inUse)
                    {
                        break;
                    }
                }
            }
            else
            {
                // When the list is full, the oldest entry's id is reused and its object loses the
                // mapping. Id 0 is never handed out.
                newid = ((Invoke)BACnetInvoke.invokes[0]).invoke_id;
                BACnetInvoke.invokes.RemoveAt(0);
            }
            Invoke newinvoke = new Invoke(newid, obj);
            BACnetInvoke.invokes.Add(newinvoke);
            return newid;
        }

        /* return the invokeid, or 0 if not found */
        private static byte GetInvoke(BACnetObject obj)
        {
            // A result of 0 means the object has no entry. No real id can be 0.
            foreach (Invoke invoke in BACnetInvoke.invokes)
            {
                if (invoke.bacnet_object == obj)
                {
                    return invoke.invoke_id;
                }
            }
            return 0;
        }

        /* returns the object based on invokeid or null on failure */
        private static BACnetObject GetObject(byte invoke_id)
        {
            // A linear search that returns the first entry with this id, or null.
            foreach (Invoke invoke in BACnetInvoke.invokes)
            {
                if (invoke.invoke_id == invoke_id)
                {
                    return invoke.bacnet_object;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks, without reading past limit, that the control octet and each address field
        /// DecodeAddress will read lie before limit. Each field is 2 network octets, 1 length octet
        /// and that many MAC octets.
        /// </summary>
        private static bool AddressFits(byte[] buff, int offset, int limit)
        {
            if (offset >= limit)
            {
                return false;
            }
            byte control = buff[offset];
            int i = offset + 1;
            if ((control & Bits.BIT5) != 0)
            {
                // The length octet is at i+2, so it must lie below limit before it is read.
                if (i + 2 >= limit)
                {
                    return false;
                }
                // Example: control at 5 with BIT5 set gives i = 6, then the length octet at 8
                // holds 0, so i becomes 9, which fits when limit is 10. The hop count is not
                // checked here.
                i += 3 + buff[i + 2];
                if (i > limit)
                {
                    return false;
                }
            }
            if ((control & Bits.BIT3) != 0)
            {
                if (i + 2 >= limit)
                {
                    return false;
                }
                i += 3 + buff[i + 2];
                if (i > limit)
                {
                    return false;
                }
            }
            return true;
        }

        /* return the offset of the APDU in a BACnet/IP frame and its source in src, or -1;
           limit is where the frame ends */
        internal static unsafe int DecodeApduOffset(byte[] BIPbuff, ref BACNET_ADDRESS src, out int limit)
        {
            limit = 0;
            // Any BVLC function is accepted here. Only the type 0x81 and the network version 1 at
            // offset 4 are required.
            if (BIPbuff == null || BIPbuff.Length < 6 || BIPbuff[0] != 0x81 || BIPbuff[4] != 0x01)
            {
                return -1; //Not BACnet IP
            }
            // Example: a declared length of 12 in a 1500-octet receive buffer gives limit 12, so
            // octets left over from earlier data are ignored.
            limit = Math.Min((BIPbuff[2] << 8) + BIPbuff[3], BIPbuff.Length);
            if (!AddressFits(BIPbuff, 5, limit))
            {
                return -1;
            }
            BACNET_ADDRESS dst = new BACNET_ADDRESS();
            fixed (byte* BuffPointer = &BIPbuff[0])
            {
                // The result is measured from the start of the frame. Example: a Who-Is frame
                // gives 5 + 5 = 10. The result can equal limit, so callers check the APDU length
                // themselves.
                return 5 + BACNET_ADDRESS.DecodeAddress(&BuffPointer[5], ref dst, ref src);
            }
        }

        public static unsafe int DecodeInvokeId(byte[] BIPbuff)
        {
            // Unlike DecodeApduOffset, this accepts only the unicast BVLC function 0x0a.
            if (BIPbuff == null || BIPbuff.Length < 6 ||
                BIPbuff[0] != 0x81 || BIPbuff[1] != 0x0a || BIPbuff[4] != 0x01)
            {
                return -1; //Not BACnet IP
            }
            int limit = Math.Min((BIPbuff[2] << 8) + BIPbuff[3], BIPbuff.Length);
            BACNET_ADDRESS src = new BACNET_ADDRESS();          //Some default form BACnet
            BACNET_ADDRESS dst = new BACNET_ADDRESS();          //Dest unknown

            Int32 s = 5;
            if (!AddressFits(BIPbuff, s, limit))
            {
                return (-1);
            }
            fixed (byte* BuffPointer = &BIPbuff[0])
            {
                s += BACNET_ADDRESS.DecodeAddress(&BuffPointer[s], ref dst, ref src);
            }
            if (s >= limit)
            {
                return (-1);
            }
            // Unconfirmed requests carry no invoke id, so they return -1.
            if (BIPbuff[s] == (byte)BacnetMessages.PDU_TYPE.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST)
            {
                return (-1);
            }
            s++;
            if (s >= limit)
            {
                return (-1);
            }
            // Returns the octet right after the PDU type octet, which in a complex ACK is the
            // invoke id.
            return BIPbuff[s];
        }

        public static BACnetObject GetObjectByInvoke(byte[] BIPbuff)
        {
            // Both -1 and 0 count as no id, so such frames never match an entry.
            int invoke_id = DecodeInvokeId(BIPbuff);
            if (invoke_id > 0)
            {
                return GetObject((byte)invoke_id);
            }
            return null;
        }
    }
}

namespace BACnet
{
    //Integers in network byte order: most significant octet first
    unsafe class Bacint
    {
        /// <summary>
        /// Example: 0x1234 is written as 0x12 0x34. The signed forms below cast to unsigned, so
        /// they write the two's-complement bits.
        /// </summary>
        public static int encode_unsigned16(byte* apdu, ushort value)
        {
            apdu[0] = (byte)(value >> 8);
            apdu[1] = (byte)value;
            return 2;
        }

        public static int encode_unsigned24(byte* apdu, uint value)
        {
            apdu[0] = (byte)(value >> 16);
            apdu[1] = (byte)(value >> 8);
            apdu[2] = (byte)value;
            return 3;
        }

        public static int encode_unsigned32(byte* apdu, uint value)
        {
            apdu[0] = (byte)(value >> 24);
            apdu[1] = (byte)(value >> 16);
            apdu[2] = (byte)(value >> 8);
            apdu[3] = (byte)value;
            return 4;
        }

        public static int encode_signed8(byte* apdu, char value)
        {
            // The char cast to byte keeps the low 8 bits. Example: -1 as a char is 0xFFFF, which
            // is written as 0xFF.
            apdu[0] = (byte)value;
            return 1;
        }

        public static int encode_signed16(byte* apdu, short value)
        {
            return encode_unsigned16(apdu, (ushort)value);
        }

        public static int encode_signed24(byte* apdu, int value)
        {
            // Only the low 24 bits are written, so a negative value in the 24-bit range keeps its
            // sign bit at bit 23.
            return encode_unsigned24(apdu, (uint)value);
        }

        public static int encode_signed32(byte* apdu, int value)
        {
            return encode_unsigned32(apdu, (uint)value);
        }

        public static int decode_unsigned16(byte* apdu, ushort* value)
        {
            *value = (ushort)((apdu[0] << 8) | apdu[1]);
            return 2;
        }

        public static int decode_unsigned24(byte* apdu, uint* value)
        {
            *value = ((uint)apdu[0] << 16) | ((uint)apdu[1] << 8) | apdu[2];
            return 3;
        }

        public static int decode_unsigned32(byte* apdu, uint* value)
        {
            *value = ((uint)apdu[0] << 24) | ((uint)apdu[1] << 16) | ((uint)apdu[2] << 8) | apdu[3];
            return 4;
        }
    }
}
namespace BACnet
{
    //Values of ANSI/ASHRAE 135
    public enum BACNET_OBJECT_TYPE
    {
        OBJECT_DEVICE = 8
    }

    public enum BACNET_PROPERTY_ID
    {
        PROP_APPLICATION_SOFTWARE_VERSION = 12,
        PROP_DESCRIPTION = 28,
        PROP_FIRMWARE_REVISION = 44,
        PROP_MODEL_NAME = 70,
        PROP_OBJECT_IDENTIFIER = 75,
        PROP_OBJECT_LIST = 76,
        PROP_OBJECT_NAME = 77,
        PROP_VENDOR_NAME = 121
    }

    public enum BACNET_APPLICATION_TAGS
    {
        BACNET_APPLICATION_TAG_BOOLEAN = 1,
        BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
        BACNET_APPLICATION_TAG_SIGNED_INT = 3,
        BACNET_APPLICATION_TAG_REAL = 4,
        BACNET_APPLICATION_TAG_DOUBLE = 5,
        BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
        BACNET_APPLICATION_TAG_ENUMERATED = 9,
        BACNET_APPLICATION_TAG_OBJECT_ID = 12
    }

    public class BacnetMessages
    {
        //The PDU type is the high nibble of the APDU's first octet
        public enum PDU_TYPE
        {
            PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST = 0x10,
            PDU_TYPE_COMPLEX_ACK = 0x30
        }

        public enum SERVICE_CONFIRMED
        {
            SERVICE_CONFIRMED_READ_PROPERTY = 12,
            SERVICE_CONFIRMED_READ_PROP_MULTIPLE = 14,
            SERVICE_CONFIRMED_WRITE_PROPERTY = 15
        }

        public enum SERVICE_UNCONFIRMED
        {
            SERVICE_UNCONFIRMED_I_AM = 0,
            SERVICE_UNCONFIRMED_WHO_IS = 8
        }
    }
}
namespace BACnet
{
    /// <summary>
    /// Type and instance are held in full here. They are only masked to 10 and 22 bits when
    /// encoded.
    /// </summary>
    struct BACNET_OBJECT_ID
    {
        public uint type;
        public uint instance;
    }

    struct BACNET_APPLICATION_VALUE
    {
        public BACNET_OBJECT_ID Object_Id;
    }

    struct BACNET_APPLICATION_DATA_VALUE
    {
        /// <summary>
        /// tag picks both the member of type that is used and the application tag number.
        /// context_tag is used only when context_specific is true.
        /// </summary>
        public bool context_specific;
        public byte context_tag;
        public byte tag;
        public BACNET_APPLICATION_VALUE type;
    }

    unsafe class Bacapp
    {
        //Encodes the value by its tag; context tagged with context_tag when context_specific
        public static int bacapp_encode_data(byte* apdu, BACNET_APPLICATION_DATA_VALUE* value)
        {
            // Only object id values are encoded. Any other tag writes nothing and returns 0, which
            // adds nothing to a caller's running length.
            int len = 0;

            if (value->tag == (byte)BACNET_APPLICATION_TAGS.BACNET_APPLICATION_TAG_OBJECT_ID)
            {
                if (value->context_specific)
                {
                    len = Bacdcode.encode_context_object_id(apdu, value->context_tag,
                        (ushort)value->type.Object_Id.type, value->type.Object_Id.instance);
                }
                else
                {
                    len = Bacdcode.encode_application_object_id(apdu,
                        (int)value->type.Object_Id.type, value->type.Object_Id.instance);
                }
            }

            return len;
        }
    }
}
