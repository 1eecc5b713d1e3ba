"""Stand-in for the game's CDN and its signed Forever download documents (a module of server.py).

Every answer is computed from content/client/, which a user prepares (sample() writes one):
  content/client/base/     the files of the base build that the plan installs: a product root
                           with Data/data/ (data.NNN, *.idx), .build.info, _forever_/, _classic_beta_/
  content/client/current/  the files of the build offered by forever-build.json
  content/client/test/     the files of the build offered by forever-test-build.json
A folder's build is the Version in its .build.info ("Product|Version" header, then "wowf|<build>").
Routes (formats: see the top of src/ForeverCdnUpdate.cs):
  /client/downloads/forever[-test]-build.json    signed build profile of current (test)
  /client/downloads/forever[-test]-install.json  signed install manifest: plan of base/Data/**, mirror
  /client/downloads/forever[-test]-delta.json    signed delta manifest from base to current (test):
                                                 files = its Data/**, ours = its other files,
                                                 remove = base Data/** files it no longer has
  /client/downloads/forever-<base build no>.plan  the plan, "<sha256> <size> <path>" per line
  /client/cdn/<sha256>                           the mirror: the file with that hash in any folder
"""
import hashlib
import os
import shutil
import subprocess

import common

HERE = os.path.dirname(os.path.abspath(__file__))
CHANNELS = {"": "current", "test-": "test"}
_hashes = {}


def _sha(path):
    st = os.stat(path)
    key = (path, st.st_size, st.st_mtime_ns)
    if key not in _hashes:
        h = hashlib.sha256()
        with open(path, "rb") as f:
            for chunk in iter(lambda: f.read(1 << 20), b""):
                h.update(chunk)
        _hashes[key] = h.hexdigest()
    return _hashes[key]


def _files(folder):
    """Sorted '/'-separated relative paths of the files under folder."""
    out = []
    for dirpath, _, names in os.walk(folder):
        for n in names:
            out.append(os.path.relpath(os.path.join(dirpath, n), folder).replace(os.sep, "/"))
    return sorted(out)


def _entry(folder, rel):
    path = os.path.join(folder, rel)
    return {"path": rel, "size": os.path.getsize(path), "sha256": _sha(path)}


def _build(folder):
    with open(os.path.join(folder, ".build.info")) as f:
        head, row = f.read().splitlines()[:2]
    return dict(zip(head.split("|"), row.split("|")))["Version"]


def _plan(base_dir):
    return "".join("%s %d %s\n" % (e["sha256"], e["size"], e["path"])
                   for e in (_entry(base_dir, r) for r in _files(base_dir) if r.startswith("Data/"))).encode()


def handle(path, query, content, base):
    client = os.path.join(content, "client")
    base_dir = os.path.join(client, "base")
    downloads = "/client/downloads/"
    mirrors = [base + "/client/cdn"]
    if path.startswith("/client/cdn/"):
        sha = path[len("/client/cdn/"):]
        for name in ("base", "current", "test"):
            folder = os.path.join(client, name)
            for rel in _files(folder):
                if _sha(os.path.join(folder, rel)) == sha:
                    return common.file_reply(os.path.join(folder, rel))
        return common.not_found()
    if not path.startswith(downloads) or not os.path.isdir(base_dir):
        return None
    name = path[len(downloads):]
    plan_name = "forever-%s.plan" % _build(base_dir).split(".")[-1]
    if name == plan_name:
        return common.Reply(200, "text/plain; charset=utf-8", _plan(base_dir))
    for prefix, folder_name in CHANNELS.items():
        folder = os.path.join(client, folder_name)
        stem = "forever-" + prefix
        if name not in (stem + "build.json", stem + "install.json", stem + "delta.json") or not os.path.isdir(folder):
            continue
        build = _build(folder)
        if name.endswith("build.json"):
            return common.json_reply({"schema_version": 1, "product": "wowf", "build": build,
                                      "delta_manifest": stem + "delta.json",
                                      "install_manifest": stem + "install.json"}, signed=True)
        if name.endswith("install.json"):
            plan = _plan(base_dir)
            return common.json_reply({"kind": "forever-cdn-install", "product": "wowf", "build": build,
                                      "plan_sha256": hashlib.sha256(plan).hexdigest(), "plan_size": len(plan),
                                      "plan_url": base + downloads + plan_name, "cdn": mirrors}, signed=True)
        rels = _files(folder)
        have = set(rels)
        return common.json_reply({
            "kind": "forever-cdn-delta", "product": "wowf", "build": build, "from_build": _build(base_dir),
            "cdn": mirrors,
            "files": [_entry(folder, r) for r in rels if r.startswith("Data/")],
            "ours": [_entry(folder, r) for r in rels if not r.startswith("Data/")],
            "remove": [r for r in _files(base_dir) if r.startswith("Data/") and r not in have]}, signed=True)
    return None


def _blob(seed, size):
    return (seed.encode() * (size // len(seed) + 1))[:size]


def sample(content):
    """Writes content/client/: base 1.60.1.70291, current 1.60.1.71139 and test 1.60.1.71200.
    data.000 is a sparse 200 MiB file; from base, current grows data.001, changes one index,
    retires data.002 and adds data.003."""
    client = os.path.join(content, "client")
    builds = {"base": "1.60.1.70291", "current": "1.60.1.71139", "test": "1.60.1.71200"}
    for name, build in builds.items():
        root = os.path.join(client, name)
        shutil.rmtree(root, ignore_errors=True)
        data = os.path.join(root, "Data", "data")
        os.makedirs(data)
        with open(os.path.join(data, "data.000"), "wb") as f:
            f.truncate(200 << 20)
        files = {
            "data.001": _blob("archive-1 ", 1 << 20) + (b"" if name == "base" else _blob("grown ", 64 << 10)),
            "0000000001.idx": _blob("index-1 " + build + " ", 4096),
            "0000000002.idx": _blob("index-2 ", 4096),
        }
        if name == "base":
            files["data.002"] = _blob("retired ", 256 << 10)
        else:
            files["data.003"] = _blob("new " + build + " ", 128 << 10)
        for rel, blob in files.items():
            with open(os.path.join(data, rel), "wb") as f:
                f.write(blob)
        with open(os.path.join(root, ".build.info"), "w") as f:
            f.write("Product|Version\nwowf|%s\n" % build)
        subprocess.check_call(["sh", os.path.join(HERE, "game", "build.sh"), root, build])
        with open(os.path.join(root, "_forever_", ".flavor.info"), "w") as f:
            f.write("wowf\n")
