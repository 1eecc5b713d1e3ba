"""Stand-in for the realm portal's add-on catalog: /api/addons/catalog, /api/addons/updates and the add-on zips.

Answers are computed on each request from content/addons/, one folder per add-on:
  <id>/addon.json   {"title", "category" (slug), "category_name", "summary", "file_id" (positive integer),
                     optional "name" (default: the first add-on folder), "game" (default "forever"),
                     "file" (a file beside addon.json served as the download instead of a zip)}
  <id>/<Folder>/    the add-on folder(s) with their .toc files, zipped on request as <Folder>/...
The id is the folder name; "cf-<n>" ids take part in update checks (mod id n). Bumping file_id offers a newer
file: the catalog and the updates answer then name it, and only the current file id is served.
Catalog: filtered by game, q (in title, name or summary, ignoring case) and categoryId, sorted by title, then
index/limit paged; total counts the filtered list; categories are every category of the game.
Category ids are computed from the slug (2 + crc32 % 1000000), so they stay the same between requests.
"""
import json
import os
import zlib

from common import Reply, json_reply, not_found, zip_folders


def _root(content):
    return os.path.join(content, "addons")


def _cat_id(slug):
    return 2 + zlib.crc32(slug.encode("utf-8")) % 1000000


def _load(content):
    """Every add-on folder with a readable addon.json, as (id, meta, folders)."""
    found = []
    root = _root(content)
    for aid in sorted(os.listdir(root)) if os.path.isdir(root) else []:
        d = os.path.join(root, aid)
        try:
            meta = json.load(open(os.path.join(d, "addon.json"), encoding="utf-8"))
        except (OSError, ValueError):
            continue
        folders = sorted(f for f in os.listdir(d) if os.path.isdir(os.path.join(d, f)))
        found.append((aid, meta, folders))
    return found


def _item(aid, meta, folders):
    name = meta.get("name") or (folders[0] if folders else aid)
    slug = meta.get("category", "")
    fid = str(meta.get("file_id", ""))
    return {"id": aid, "name": name, "title": meta.get("title", name), "category": slug,
            "category_name": meta.get("category_name", slug), "summary": meta.get("summary", ""),
            "url": "/api/addons/cf/%s/%s" % (aid, fid), "file_id": fid, "folders": folders}


def catalog(content, q):
    game = q.get("game", "forever")
    addons = [(a, m, f) for a, m, f in _load(content) if m.get("game", "forever") == game]
    cats = {}
    for _, m, _ in addons:
        if m.get("category"):
            cats[m["category"]] = m.get("category_name", m["category"])
    items = [_item(*a) for a in addons]
    text = q.get("q", "").strip().lower()
    if text:
        items = [it for it in items if any(text in it[k].lower() for k in ("title", "name", "summary"))]
    if q.get("categoryId"):
        items = [it for it in items if it["category"] and str(_cat_id(it["category"])) == q["categoryId"]]
    items.sort(key=lambda it: it["title"].lower())
    index, limit = int(q.get("index", 0)), int(q.get("limit", 40))
    return {"source": "curseforge", "total": len(items),
            "categories": [{"id": _cat_id(s), "slug": s, "name": n} for s, n in sorted(cats.items(), key=lambda c: c[1])],
            "items": items[index:index + limit]}


def updates(content, q):
    game = q.get("game", "forever")
    wanted = set(m.strip() for m in q.get("mods", "").split(",") if m.strip())
    files = []
    for aid, meta, folders in _load(content):
        if aid.startswith("cf-") and aid[3:] in wanted and meta.get("game", "forever") == game:
            it = _item(aid, meta, folders)
            files.append({"id": aid, "mod_id": aid[3:], "name": it["name"], "title": it["title"],
                          "url": it["url"], "file_id": it["file_id"], "folders": folders})
    return {"files": files}


def download(content, aid, fid):
    """The current file of add-on aid: the "file" named in addon.json as it is, else a zip of its folders."""
    d = os.path.join(_root(content), aid)
    if aid.startswith(".") or os.sep in aid:
        return not_found()
    try:
        meta = json.load(open(os.path.join(d, "addon.json"), encoding="utf-8"))
    except (OSError, ValueError):
        return not_found()
    if str(meta.get("file_id", "")) != fid:
        return not_found()
    if meta.get("file"):
        with open(os.path.join(d, os.path.basename(meta["file"])), "rb") as f:
            return Reply(200, "text/html; charset=utf-8", f.read())
    folders = sorted(f for f in os.listdir(d) if os.path.isdir(os.path.join(d, f)))
    return Reply(200, "application/zip", zip_folders(d, folders))


def handle(path, query, content, base):
    if path == "/api/addons/catalog":
        return json_reply(catalog(content, query))
    if path == "/api/addons/updates":
        return json_reply(updates(content, query))
    parts = path.split("/")
    if len(parts) == 6 and parts[:4] == ["", "api", "addons", "cf"]:
        return download(content, parts[4], parts[5])
    return None


def sample(content):
    """Writes add-ons in three categories (one with two folders, one with only a suffixed .toc and a
    bundled library), 40 small fillers so the catalog has a second page, and one broken entry whose
    download is an HTML error page."""
    def put(aid, meta, files):
        d = os.path.join(_root(content), aid)
        os.makedirs(d, exist_ok=True)
        with open(os.path.join(d, "addon.json"), "w", encoding="utf-8") as f:
            json.dump(meta, f, indent=1)
        for rel, text in files.items():
            p = os.path.join(d, *rel.split("/"))
            os.makedirs(os.path.dirname(p), exist_ok=True)
            with open(p, "w", encoding="utf-8") as f:
                f.write(text)

    def toc(title):
        return "## Interface: 11507\n## Title: %s\ncore.lua\n" % title
    put("cf-101", {"title": "Tidy Bags", "category": "bags", "category_name": "Bags", "file_id": 5001,
                   "summary": "One bag window, sorted."},
        {"TidyBags/TidyBags.toc": toc("Tidy Bags"), "TidyBags/core.lua": "-- Tidy Bags 5001\n"})
    put("cf-102", {"title": "Swift Map", "category": "map", "category_name": "Map", "file_id": 5101,
                   "summary": "Coordinates and a smaller world map."},
        {"SwiftMap/SwiftMap.toc": toc("Swift Map"), "SwiftMap/core.lua": "-- Swift Map\n",
         "SwiftMap_Options/SwiftMap_Options.toc": toc("Swift Map Options"), "SwiftMap_Options/core.lua": "-- options\n"})
    put("cf-103", {"title": "Chat Tabs", "category": "ui", "category_name": "Interface", "file_id": 5201,
                   "summary": "Tabs for whispers."},
        {"ChatTabs/ChatTabs_Classic.toc": toc("Chat Tabs"), "ChatTabs/core.lua": "-- Chat Tabs\n",
         "ChatTabs/Libs/LibQuick/LibQuick.toc": toc("LibQuick"), "ChatTabs/Libs/LibQuick/core.lua": "-- lib\n"})
    put("cf-104", {"title": "Broken Pack", "category": "bags", "category_name": "Bags", "file_id": 5301,
                   "summary": "Its download is an error page.", "name": "BrokenPack", "file": "error.html"},
        {"error.html": "<html><body><h1>502 Bad Gateway</h1></body></html>\n"})
    for n in range(1, 41):
        put("cf-%d" % (200 + n), {"title": "Toolkit %02d" % n, "category": "ui", "category_name": "Interface",
                                  "file_id": 6000 + n, "summary": "Small helper number %d." % n},
            {"Toolkit%02d/Toolkit%02d.toc" % (n, n): toc("Toolkit %02d" % n), "Toolkit%02d/core.lua" % n: "--\n"})
