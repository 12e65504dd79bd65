#!/usr/bin/env python3
"""Stand-in for the sensor on its USB serial port: a pseudo-terminal pair whose port path (what
PelleVel's -c takes) is the first line printed. Text commands end with "\\r" and are printed as they
come. After "rst" and then "F" or "L" it answers 0x0C 0x00 0x1B and takes data frames (0x0C, index,
length, data, CRC-16/CCITT, 0x1B, fields high byte first), answering each with 0x0C 0x00 0x1B, or
0x0C 0x80 0x1B when the CRC is wrong or the index does not count up from 0. The data of good frames
is appended to the --image file. It runs until it is stopped."""
import argparse
import os
import sys
import tty

START, END = 0x0C, 0x1B


def crc16_ccitt(data, crc=0xFFFF):
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xFFFF if crc & 0x8000 else (crc << 1) & 0xFFFF
    return crc


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--image", default="image.bin", help="file that the received data is appended to")
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)

    buf = b""
    reset = False
    receiving = False
    index = 0
    while True:
        buf += os.read(master, 4096)
        while buf:
            if receiving and buf[0] == START:
                if len(buf) < 5:
                    break
                length = (buf[3] << 8) | buf[4]
                if len(buf) < 5 + length + 3:
                    break
                frame, buf = buf[:5 + length + 3], buf[5 + length + 3:]
                data = frame[5:5 + length]
                good = ((frame[1] << 8) | frame[2]) == index and ((frame[-3] << 8) | frame[-2]) == crc16_ccitt(data) \
                    and frame[-1] == END
                if good:
                    with open(args.image, "ab") as image:
                        image.write(data)
                    index += 1
                os.write(master, bytes([START, 0x00 if good else 0x80, END]))
            elif b"\r" in buf:
                line, buf = buf.split(b"\r", 1)
                command = line.decode("latin-1").strip()
                print(command, flush=True)
                if command == "rst":
                    reset, receiving = True, False
                elif reset and command in ("F", "L"):
                    reset, receiving, index = False, True, 0
                    os.write(master, bytes([START, 0x00, END]))
            else:
                break


if __name__ == "__main__":
    sys.exit(main())
