"""Shared reply helpers for the stand-in portal/CDN server (stubs/server.py) and its modules.

A module exposes handle(path, query, content, base) and returns None when the path is not its
own, else a Reply. path is the URL path without the query ('/api/stats'); query is a dict of
first values; content is the absolute content folder; base is 'https://<Host header>'.
A Reply with signed=True is also served at path + '.sig' as the stand-in's signature.
"""
import io
import json
import os
import zipfile


class Reply:
    def __init__(self, status=200, ctype="application/octet-stream", body=b"", file=None, signed=False):
        self.status, self.ctype, self.body, self.file, self.signed = status, ctype, body, file, signed


def json_reply(obj, signed=False, status=200):
    return Reply(status, "application/json; charset=utf-8", json.dumps(obj).encode("utf-8"), signed=signed)


def file_reply(path, ctype="application/octet-stream"):
    """Serves a file with Range support, or 404 when it is missing."""
    if not os.path.isfile(path):
        return Reply(404, "text/plain", b"not found")
    return Reply(200, ctype, file=path)


def not_found():
    return Reply(404, "text/plain", b"not found")


def zip_folders(parent, names):
    """Zip bytes of the folders names under parent: entries <name>/<rel> in sorted order with a
    fixed date, so the same files always give the same bytes (and hash)."""
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for name in names:
            for dirpath, dirs, files in os.walk(os.path.join(parent, name)):
                dirs.sort()
                for f in sorted(files):
                    full = os.path.join(dirpath, f)
                    info = zipfile.ZipInfo(os.path.relpath(full, parent).replace(os.sep, "/"), (1980, 1, 1, 0, 0, 0))
                    info.compress_type = zipfile.ZIP_DEFLATED
                    with open(full, "rb") as fh:
                        z.writestr(info, fh.read())
    return buf.getvalue()
