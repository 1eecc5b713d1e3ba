"""Shared reply helpers for the stand-in portal/CDN server (stubs/server.py) and its modules.

A module exposes handle(path, query, content, base) and returns None when the path is not its
own, else a Reply. path is the URL path without the query ('/api/stats'); query is a dict of
first values; content is the absolute content folder; base is 'https://<Host header>'.
A Reply with signed=True is also served at path + '.sig' as the stand-in's signature.
"""
import json
import os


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
