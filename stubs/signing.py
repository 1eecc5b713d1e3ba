"""Stand-in signer: RSA PKCS#1 v1.5 with SHA-256 over the exact bytes, base64 text.

The key in signing-key.json is a development key for the stand-ins only; its public half is
src/public.pem (the RSA XML key in the PEM wrapper the launcher strips).
Usage as a tool: python3 signing.py FILE  -> writes FILE.sig
"""
import base64
import hashlib
import json
import os
import sys

_KEY = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "signing-key.json")))
_N, _D = int(_KEY["n"], 16), int(_KEY["d"], 16)
_SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")


def sign(data):
    """Returns the base64 signature text (no newline, no BOM) for data (bytes)."""
    k = (_N.bit_length() + 7) // 8
    t = _SHA256_INFO + hashlib.sha256(data).digest()
    em = b"\x00\x01" + b"\xff" * (k - len(t) - 3) + b"\x00" + t
    s = pow(int.from_bytes(em, "big"), _D, _N)
    return base64.b64encode(s.to_bytes(k, "big")).decode()


if __name__ == "__main__":
    for path in sys.argv[1:]:
        with open(path, "rb") as f:
            sig = sign(f.read())
        with open(path + ".sig", "w") as f:
            f.write(sig)
