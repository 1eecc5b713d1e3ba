"""Stand-in for the realm's signed client manifest (config key manifest_url, default
https://play.realm-portal.example/client/manifest.json) and the add-on zips it names.

Computed on each request from content/manifest/:
  manifest.json   {"addons": [{"name", "version", "audience" ("forever" = the Forever client's
                  required add-ons, "gm", or anything else = main client), optional "replaces": [...]}],
                   optional "remove": [folder names], "realmlist": "host"}
  addons/<name>/  each add-on's folder with its <name>.toc, zipped on request as <name>/... with fixed
                  timestamps, so the sha256 and size in the manifest match every download.
The served manifest adds base_url (<request base>/client) and per add-on url "addons/<name>-<version>.zip"
(relative to base_url), sha256 and size. It is signed (served at .sig too).
"""
import hashlib
import json
import os

from common import Reply, json_reply, zip_folders

PREFIX = "/client/addons/"


def _root(content):
    return os.path.join(content, "manifest")


def manifest(content, base):
    src = json.load(open(os.path.join(_root(content), "manifest.json"), encoding="utf-8"))
    out = {k: v for k, v in src.items() if k != "addons"}
    out["base_url"] = base + "/client"
    out["addons"] = []
    for a in src.get("addons", []):
        data = zip_folders(os.path.join(_root(content), "addons"), [a["name"]])
        entry = dict(a)
        entry.update(url="addons/%s-%s.zip" % (a["name"], a["version"]),
                     sha256=hashlib.sha256(data).hexdigest(), size=len(data))
        out["addons"].append(entry)
    return out


def handle(path, query, content, base):
    if not os.path.isfile(os.path.join(_root(content), "manifest.json")):
        return None
    if path == "/client/manifest.json":
        return json_reply(manifest(content, base), signed=True)
    if path.startswith(PREFIX) and path.endswith(".zip"):
        stem = path[len(PREFIX):-4]
        src = json.load(open(os.path.join(_root(content), "manifest.json"), encoding="utf-8"))
        for a in src.get("addons", []):
            if stem == "%s-%s" % (a["name"], a["version"]):
                return Reply(200, "application/zip", zip_folders(os.path.join(_root(content), "addons"), [a["name"]]))
    return None


def sample(content):
    """Two Forever add-ons, one main-client add-on and one retired name."""
    root = _root(content)
    addons = [("ForeverCompanion", "1.2.0", "forever"), ("ForeverMapNotes", "0.9.1", "forever"),
              ("RealmTools", "3.0.0", "main")]
    for name, version, audience in addons:
        d = os.path.join(root, "addons", name)
        os.makedirs(d, exist_ok=True)
        with open(os.path.join(d, name + ".toc"), "w") as f:
            f.write("## Interface: 11500\n## Title: %s\n## Version: %s\n%s.lua\n" % (name, version, name))
        with open(os.path.join(d, name + ".lua"), "w") as f:
            f.write("-- %s %s (%s)\n" % (name, version, audience))
    doc = {"addons": [{"name": n, "version": v, "audience": a} for n, v, a in addons],
           "remove": ["ForeverOldHelper"]}
    with open(os.path.join(root, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump(doc, f, indent=1)
