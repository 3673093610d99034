#!/usr/bin/env python3
"""Stand-in for one BACnet/IP device, so that the program and its tests run without real devices.

usage: bacnet_device.py ADDRESS INSTANCE [name=TEXT] [vendor=TEXT] [model=TEXT]
                        [firmware=TEXT] [software=TEXT] [description=TEXT]

It binds ADDRESS (a loopback address such as 127.0.0.2) on port 47808, answers a Who-Is with an
I-Am of its device object, and a ReadPropertyMultiple of its device object with each asked
property that it has as a character string (an error for the others). It ignores everything else.
"""
import socket
import sys

PORT = 0xBAC0
PROPERTIES = {"name": 77, "vendor": 121, "model": 70, "firmware": 44, "software": 12, "description": 28}


def tag(number, context, data):
    """A tag (number up to 14) and its data; a length over 4 goes in one more octet."""
    first = number << 4 | (8 if context else 0)
    if len(data) <= 4:
        return bytes([first | len(data)]) + data
    return bytes([first | 5, len(data)]) + data


def read_tag(apdu, i):
    """Returns the tag's number, its kind (open, close, context, application), its data, and the next index."""
    octet = apdu[i]
    number, i = octet >> 4, i + 1
    if number == 15:
        number, i = apdu[i], i + 1
    length = octet & 7
    if octet & 8 and length in (6, 7):
        return number, "open" if length == 6 else "close", b"", i
    if length == 5:
        length, i = apdu[i], i + 1
        if length in (254, 255):
            size = 2 if length == 254 else 4
            length, i = int.from_bytes(apdu[i:i + size], "big"), i + size
    return number, "context" if octet & 8 else "application", apdu[i:i + length], i + length


def unsigned(value):
    return value.to_bytes(max(1, (value.bit_length() + 7) // 8), "big")


def apdu_of(frame):
    """The APDU of a BACnet/IP frame (Original-Unicast or Original-Broadcast), or None."""
    if len(frame) < 6 or frame[0] != 0x81 or frame[1] not in (0x0A, 0x0B) or frame[4] != 1:
        return None
    control, i = frame[5], 6
    if control & 0x20:
        i += 3 + frame[i + 2]
    if control & 0x08:
        i += 3 + frame[i + 2]
    if control & 0x20:
        i += 1  # hop count
    return frame[i:int.from_bytes(frame[2:4], "big")]


def read_property_multiple(apdu, object_id, texts):
    """The complex ACK of a ReadPropertyMultiple of this device object, or None."""
    specs, depth, i = [], 0, 4
    while i < len(apdu):
        number, kind, data, i = read_tag(apdu, i)
        if kind == "open":
            depth += 1
        elif kind == "close":
            depth -= 1
        elif depth == 0 and number == 0:
            specs.append((data, []))
        elif depth == 1 and number == 0 and specs:
            specs[-1][1].append(int.from_bytes(data, "big"))
    if not specs or any(oid != object_id for oid, _ in specs):
        return None
    results = b""
    for oid, properties in specs:
        results += tag(0, True, oid) + b"\x1e"
        for prop in properties:
            results += tag(2, True, unsigned(prop))
            if prop in texts:
                results += b"\x4e" + tag(7, False, b"\x00" + texts[prop].encode()) + b"\x4f"
            else:  # error class property (2), code unknown-property (32)
                results += b"\x5e" + tag(9, False, b"\x02") + tag(9, False, b"\x20") + b"\x5f"
        results += b"\x1f"
    return bytes([0x30, apdu[2], 14]) + results


def main():
    address, instance = sys.argv[1], int(sys.argv[2])
    texts = {PROPERTIES[key]: text for key, text in (arg.split("=", 1) for arg in sys.argv[3:])}
    object_id = (8 << 22 | instance).to_bytes(4, "big")
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((address, PORT))
    print("device %d listening on %s:%d" % (instance, address, PORT), flush=True)
    while True:
        frame, sender = sock.recvfrom(1500)
        apdu = apdu_of(frame)
        if not apdu:
            continue
        answer = None
        if apdu[:2] == b"\x10\x08":  # Who-Is: I-Am with max APDU 1476, no segmentation, vendor 0
            answer = (b"\x10\x00" + tag(12, False, object_id) + tag(2, False, unsigned(1476))
                      + tag(9, False, b"\x03") + tag(2, False, b"\x00"))
        elif apdu[0] & 0xF8 == 0 and len(apdu) > 4 and apdu[3] == 14:  # ReadPropertyMultiple
            answer = read_property_multiple(apdu, object_id, texts)
        if answer:
            npdu = b"\x01\x00" + answer
            sock.sendto(b"\x81\x0a" + (len(npdu) + 4).to_bytes(2, "big") + npdu, sender)


if __name__ == "__main__":
    main()
