#!/usr/bin/env python3
"""Stand-in for the fiscal printer at the other end of the serial cable; not part of the program.

    python3 stubs/printer.py LINK [--boot] [--sh TEXT] [--sv TEXT] [--gap MS]

Opens a pseudo-terminal, links LINK to its slave end and answers as the printer does, in fiscal
mode (STX data ETX XOR; ENQ gets a status) until "g", then in its bootloader (SOH, DLE stuffing,
CRC-16/XMODEM low byte first, EOT) until command 5. With --gap each answer goes out in two halves,
MS milliseconds apart, as a slow line delivers it. Its framing is written here from the
protocol, not taken from the project, so that a fault on either side shows.
"""
import argparse
import os
import pty
import signal
import sys
import time
import tty

STX, ETX, EOT, ENQ, SOH, DLE, NAK = 0x02, 0x03, 0x04, 0x05, 0x01, 0x10, 0x15


def xor(data):
    result = 0
    for b in data:
        result ^= b
    return result


def crc16(data):
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def tax_frame(text):
    body = text.encode("ascii") + bytes([ETX])
    return bytes([STX]) + body + bytes([xor(body)])


def boot_frame(payload):
    crc = crc16(payload)
    frame = bytearray([SOH])
    for b in payload + bytes([crc & 0xFF, crc >> 8]):
        if b in (SOH, EOT, DLE):
            frame.append(DLE)
        frame.append(b)
    frame.append(EOT)
    return bytes(frame)


class Printer:
    def __init__(self, boot, sh, sv):
        self.boot = boot
        self.sh = sh
        self.sv = sv
        self.pending = bytearray()

    def feed(self, data):
        """Takes the bytes read from the line; returns the answers to every whole request."""
        self.pending += data
        answers = bytearray()
        while True:
            answer = self.boot_request() if self.boot else self.tax_request()
            if answer is None:
                return bytes(answers)
            answers += answer

    def tax_request(self):
        # Bytes that start no request are dropped
        while self.pending and self.pending[0] not in (ENQ, STX):
            del self.pending[0]
        if not self.pending:
            return None
        if self.pending[0] == ENQ:
            del self.pending[0]
            status = bytes([0x40, 0x40])
            return bytes([STX]) + status + bytes([ETX, xor(status + bytes([ETX]))])
        end = self.pending.find(ETX)
        if end < 0 or end + 1 >= len(self.pending):
            return None
        frame = bytes(self.pending[:end + 2])
        del self.pending[:end + 2]
        if xor(frame[1:]) != 0:
            return bytes([NAK])
        command = frame[1:end].decode("ascii", "replace")
        if command == "SH":
            return tax_frame("SH\n" + self.sh)
        if command == "SV":
            return tax_frame("SV\n" + self.sv)
        if command == "g":
            self.boot = True
        return b""

    def boot_request(self):
        # ENQ and every byte outside a frame is dropped
        start = self.pending.find(SOH)
        if start < 0:
            self.pending.clear()
            return None
        del self.pending[:start]
        payload = bytearray()
        escaped = False
        for i, b in enumerate(self.pending[1:], 1):
            if escaped or b not in (SOH, EOT, DLE):
                payload.append(b)
                escaped = False
            elif b == DLE:
                escaped = True
            elif b == SOH:
                del self.pending[:i]  # a new frame starts over
                return b""
            else:
                del self.pending[:i + 1]
                break
        else:
            return None
        if len(payload) < 3 or crc16(payload[:-2]) != payload[-2] | payload[-1] << 8:
            return b""
        command = payload[0]
        if command == 5:
            self.boot = False
            return b""
        if command == 14:
            return boot_frame(bytes([14]) + ("\n" + self.sh).encode("ascii"))
        return boot_frame(bytes([command]))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the printer on a pseudo-terminal")
    parser.add_argument("link")
    parser.add_argument("--boot", action="store_true", help="start in the bootloader")
    parser.add_argument("--sh", default="PR\n441\nF\n2020")
    parser.add_argument("--sv", default="1.00")
    parser.add_argument("--gap", type=int, default=0, help="milliseconds between the halves of each answer")
    args = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)  # the slave stays open here while the program opens and closes the port
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)

    def stop(signum, frame):
        os.remove(args.link)
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print(f"printer on {args.link}", flush=True)

    printer = Printer(args.boot, args.sh, args.sv)
    while True:
        answer = printer.feed(os.read(master, 4096))
        if answer and args.gap:
            os.write(master, answer[:len(answer) // 2])
            time.sleep(args.gap / 1000)
            answer = answer[len(answer) // 2:]
        if answer:
            os.write(master, answer)


if __name__ == "__main__":
    main()
