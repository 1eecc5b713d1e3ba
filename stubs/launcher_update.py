"""Stand-in for the launcher update server: the signed launcher manifest (config key launcher_manifest_url,
/client/launcher-manifest.json) and the release file it names (/client/launcher/<name>.exe).
Answers are computed on each request from content/launcher/:
  version.txt   the release's dotted version (first line), e.g. 9.9.9.9
  <name>.exe    the release file: the new launcher executable itself (the first *.exe by name)
Manifest: {"version", "url", "sha256"} with url = base + "/client/launcher/<name>.exe" and the file's SHA-256;
without an .exe it carries only "version", which the launcher shows as "manual update only". Without
version.txt there is no manifest (404).
A launcher that sees a newer version stages the file and installs it when it exits, so the sample offers a
manual update only; put an .exe beside version.txt to offer the automatic install.
"""
import hashlib
import os
import urllib.parse

from common import file_reply, json_reply, not_found


def _root(content):
    return os.path.join(content, "launcher")


def _release(content):
    """The first .exe in content/launcher/ by name, or None."""
    root = _root(content)
    names = sorted(n for n in os.listdir(root) if n.lower().endswith(".exe") and os.path.isfile(os.path.join(root, n)))
    return names[0] if names else None


def manifest(content, base):
    with open(os.path.join(_root(content), "version.txt"), encoding="utf-8") as f:
        doc = {"version": f.readline().strip()}
    name = _release(content)
    if name:
        with open(os.path.join(_root(content), name), "rb") as f:
            doc["sha256"] = hashlib.sha256(f.read()).hexdigest()
        doc["url"] = base + "/client/launcher/" + urllib.parse.quote(name)
    return doc


def handle(path, query, content, base):
    if path == "/client/launcher-manifest.json":
        if not os.path.isfile(os.path.join(_root(content), "version.txt")):
            return not_found()
        return json_reply(manifest(content, base), signed=True)
    if path.startswith("/client/launcher/"):
        name = path[len("/client/launcher/"):]
        if os.path.isdir(_root(content)) and name == _release(content):
            return file_reply(os.path.join(_root(content), name))
        return not_found()
    return None


def sample(content):
    """Writes version.txt 9.9.9.9 without a release file: a manual-only update."""
    os.makedirs(_root(content), exist_ok=True)
    with open(os.path.join(_root(content), "version.txt"), "w", encoding="utf-8") as f:
        f.write("9.9.9.9\n")
