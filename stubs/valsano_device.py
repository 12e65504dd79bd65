#!/usr/bin/env python3
"""Stand-in for the sensor on its USB serial port: a pseudo-terminal pair whose port path (what
PelleVel's -c takes) is the first line printed. Text commands end with "\\r" and are printed as they
come. After "rst" and then "F" or "L" it answers 0x0C 0x00 0x1B and takes data frames (0x0C, index,
length, data, CRC-16/CCITT, 0x1B, fields high byte first), answering each with 0x0C 0x00 0x1B, or
0x0C 0x80 0x1B when the CRC is wrong or the index does not count up from 0. The data of good frames
is appended to the --image file. Any other text command is answered with each line of the --log
file, ended with "\\r". Where MONO_REGISTRY_PATH is set, it writes its port into Mono's registry
under FTDIBUS, as the FTDI driver would. It runs until it is stopped."""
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
    parser.add_argument("--log", help="file whose lines answer any other text command")
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    port = os.ttyname(slave)
    if os.environ.get("MONO_REGISTRY_PATH"):
        key = os.path.join(os.environ["MONO_REGISTRY_PATH"], "LocalMachine", "system", "currentcontrolset", "enum",
                           "ftdibus", "valsano", "0000", "device parameters")
        os.makedirs(key, exist_ok=True)
        with open(os.path.join(key, "values.xml"), "w") as values:
            values.write('<values><value name="PortName" type="string">%s</value></values>' % port)
    print(port, flush=True)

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
                elif args.log:
                    with open(args.log, "rb") as log:
                        for reply in log.read().splitlines():
                            os.write(master, reply + b"\r")
            else:
                break


if __name__ == "__main__":
    sys.exit(main())
