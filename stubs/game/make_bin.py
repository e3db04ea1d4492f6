#!/usr/bin/env python3
# Builds the game client stand-in: compiles RF_Online.cs with mcs, names one PE section ".chat"
# (what BinIsAltruism looks for) and pads the file so that the font field at 0x667AAC (24 bytes,
# "Arial" NUL-padded) and the byte at 0x2FE699 that BinFontPatcher reads and writes exist.
# Usage: make_bin.py OUT_PATH
import os, struct, subprocess, sys, tempfile

FONT_OFFSET, FONT_SIZE = 0x667AAC, 0x18

def main(out):
    here = os.path.dirname(os.path.abspath(__file__))
    exe = os.path.join(tempfile.mkdtemp(), "RF_Online.exe")
    subprocess.run(["mcs", "-nologo", "-target:winexe", "-r:System.Windows.Forms.dll", "-r:System.Drawing.dll",
                    "-out:" + exe, os.path.join(here, "RF_Online.cs")], check=True)
    data = bytearray(open(exe, "rb").read())
    pe = struct.unpack_from("<I", data, 0x3C)[0]
    sections = struct.unpack_from("<H", data, pe + 6)[0]
    first = pe + 24 + struct.unpack_from("<H", data, pe + 20)[0]
    names = [bytes(data[first + i * 40:first + i * 40 + 8]).rstrip(b"\0") for i in range(sections)]
    # .reloc is not read by Mono, so its name can change.
    i = names.index(b".reloc")
    data[first + i * 40:first + i * 40 + 8] = b".chat\0\0\0"
    data.extend(b"\0" * (FONT_OFFSET + FONT_SIZE + 64 - len(data)))
    data[FONT_OFFSET:FONT_OFFSET + 5] = b"Arial"
    open(out, "wb").write(data)

if __name__ == "__main__":
    main(sys.argv[1])
