"""Stand-in helper for the game client's Wow.exe: writes a Win32 .res file holding a version
resource whose FileVersion string is the given build (e.g. 1.60.1.71139), for mcs -win32res.
mcs's own AssemblyFileVersion cannot carry a part above 65535; the string table can.
Usage: python3 verres.py BUILD OUT.res
"""
import struct
import sys


def block(key, value=b"", typ=0, kids=(), vlen=None):
    """One VS_VERSIONINFO-style node: header, key, value and 32-bit aligned children."""
    body = (key + "\0").encode("utf-16-le")
    body += b"\0" * ((4 - (6 + len(body)) % 4) % 4) + value
    for kid in kids:
        body += b"\0" * ((4 - (6 + len(body)) % 4) % 4) + kid
    return struct.pack("<HHH", 6 + len(body), len(value) if vlen is None else vlen, typ) + body


def string(key, text):
    return block(key, (text + "\0").encode("utf-16-le"), 1, vlen=len(text) + 1)


def version_res(build):
    parts = [int(p) & 0xFFFF for p in (build.split(".") + ["0"] * 4)[:4]]
    ms, ls = parts[0] << 16 | parts[1], parts[2] << 16 | parts[3]
    fixed = struct.pack("<13I", 0xFEEF04BD, 0x10000, ms, ls, ms, ls, 0x3F, 0, 4, 1, 0, 0, 0)
    table = block("007f04b0", typ=1, kids=[string("FileVersion", build), string("ProductVersion", build)])
    info = block("VS_VERSION_INFO", fixed, 0, [
        block("StringFileInfo", typ=1, kids=[table]),
        block("VarFileInfo", typ=1, kids=[block("Translation", struct.pack("<HH", 0x7F, 0x4B0), 0)])])
    empty = struct.pack("<II4HIHHII", 0, 32, 0xFFFF, 0, 0xFFFF, 0, 0, 0, 0, 0, 0)
    header = struct.pack("<II", len(info), 32) + struct.pack("<4H", 0xFFFF, 16, 0xFFFF, 1) \
        + struct.pack("<IHHII", 0, 0x30, 0, 0, 0)
    return empty + header + info + b"\0" * ((4 - len(info) % 4) % 4)


if __name__ == "__main__":
    with open(sys.argv[2], "wb") as f:
        f.write(version_res(sys.argv[1]))
