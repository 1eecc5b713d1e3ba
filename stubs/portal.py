"""Stand-in for the realm portal's API: /api/stats, /api/changelog, /api/news and the news images.

Answers are computed on each request from content/portal/:
  realm.json          {"state": "online"|"offline"|"maintenance", "up_since": "2025-06-01T08:00:00Z",
                       "online_alliance": 40, "online_horde": 37, "preparing": false,
                       "maintenance_phase": "started"|"queued", "at_kyiv": "12:00", "reason": "..."}
                      uptime_seconds = now - up_since; online = alliance + horde; published_fixes =
                      the number of English changelog items whose kind is "fix".
  news/<lang>/*.json, changelog/<lang>/*.json
                      one item a file {"date", "title", "body" (HTML), "pinned", "kind", "image"}; the
                      file name is the item id. English is the base list; a file of the same name in
                      the asked language replaces the English one. Sorted pinned first, then newest
                      date; limit honoured. excerpt = the body's first paragraph as text.
  images/<name>       served at /news/images/<name> (news image_url).
"""
import datetime
import glob
import html
import json
import os
import re
import struct
import zlib

from common import file_reply, json_reply


def _dir(content, *parts):
    return os.path.join(content, "portal", *parts)


def stats(content):
    realm = json.load(open(_dir(content, "realm.json"), encoding="utf-8"))
    state = realm.get("state", "online")
    since = datetime.datetime.fromisoformat(realm.get("up_since", "").replace("Z", "+00:00"))
    now = datetime.datetime.now(datetime.timezone.utc)
    ally, horde = int(realm.get("online_alliance", 0)), int(realm.get("online_horde", 0))
    row = {"id": "forever", "realm_id": 70, "uptime_ok": state != "offline",
           "online": ally + horde, "online_alliance": ally, "online_horde": horde,
           "uptime_seconds": int((now - since).total_seconds()) if state != "offline" else 0,
           "preparing": bool(realm.get("preparing", False)), "maintenance": None}
    if state == "maintenance":
        row["maintenance"] = {"phase": realm.get("maintenance_phase", "started"),
                              "at_kyiv": realm.get("at_kyiv", ""), "reason": realm.get("reason", "")}
    fixes = sum(1 for it in _items(content, "changelog", "en").values() if it.get("kind") == "fix")
    return {"forever_realms": [row], "published_fixes": fixes}


def _items(content, feed, lang):
    items = {}
    for code in ("en", lang):
        for p in glob.glob(_dir(content, feed, code, "*.json")):
            items[os.path.basename(p)[:-5]] = json.load(open(p, encoding="utf-8"))
    return items


def _text(body):
    return html.unescape(re.sub(r"<[^>]+>", " ", body)).split()


def feed(content, name, query, base):
    lang = re.sub(r"[^a-z]", "", query.get("lang", "en"))
    limit = int(query.get("limit") or 10)
    items = sorted(_items(content, name, lang).items(),
                   key=lambda kv: (bool(kv[1].get("pinned")), kv[1].get("date", "")), reverse=True)
    out = []
    for iid, it in items[:limit]:
        body = it.get("body", "")
        first = _text(re.split(r"</p>|<br\s*/?>", body, 1)[0])
        excerpt = " ".join(first)
        row = {"date": it.get("date", ""), "title": it.get("title", ""), "excerpt": excerpt, "body": body,
               "truncated": len(first) < len(_text(body)), "url": base + "/" + name + "/" + iid}
        if name == "news":
            row["pinned"] = bool(it.get("pinned"))
            row["image_url"] = "/news/images/" + it["image"] if it.get("image") else ""
        else:
            row["kind"] = it.get("kind", "update")
        out.append(row)
    return {"items": out}


def handle(path, query, content, base):
    if path == "/api/stats":
        return json_reply(stats(content))
    if path in ("/api/news", "/api/changelog"):
        return json_reply(feed(content, path[5:], query, base))
    if path.startswith("/news/images/"):
        return file_reply(_dir(content, "images", os.path.basename(path)), "image/png")
    return None


def png(width, height, rgb):
    """A plain RGB PNG with a vertical fade of the colour rgb."""
    rows = b"".join(b"\x00" + bytes(int(c * (0.4 + 0.6 * y / height)) for c in rgb) * width for y in range(height))

    def chunk(tag, data):
        return struct.pack(">I", len(data)) + tag + data + struct.pack(">I", zlib.crc32(tag + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def sample(content):
    """Writes an online realm, three news items (one with an image, one in Ukrainian too) and three changelog items."""
    def put(rel, obj):
        p = _dir(content, *rel.split("/"))
        os.makedirs(os.path.dirname(p), exist_ok=True)
        with open(p, "w", encoding="utf-8") as f:
            json.dump(obj, f, ensure_ascii=False, indent=1)
    since = datetime.datetime.now(datetime.timezone.utc) - datetime.timedelta(days=1, hours=2, minutes=3)
    put("realm.json", {"state": "online", "up_since": since.strftime("%Y-%m-%dT%H:%M:%SZ"),
                       "online_alliance": 1200, "online_horde": 345, "preparing": False,
                       "maintenance_phase": "started", "at_kyiv": "06:00", "reason": "Weekly restart"})
    put("news/en/launch.json", {"date": "2025-06-01", "title": "Realm opens", "pinned": True, "image": "launch.png",
                                "body": "<p>The realm is open.</p><p>See you in <b>Forever</b> &amp; beyond.</p>"})
    put("news/uk/launch.json", {"date": "2025-06-01", "title": "Світ відкрито", "pinned": True, "image": "launch.png",
                                "body": "<p>Світ відкрито.</p><p>До зустрічі у <b>Forever</b>.</p>"})
    put("news/en/event.json", {"date": "2025-06-10", "title": "Summer event", "body": "<p>Fires burn all week.</p>"})
    put("news/en/tourney.json", {"date": "2025-06-05", "title": "Arena tourney",
                                 "body": "<p>Sign up now.</p><ul><li>2v2</li><li>3v3</li></ul>"})
    put("changelog/en/c1.json", {"date": "2025-06-02", "kind": "fix", "title": "Quest fixes",
                                 "body": "<p>Fixed three quests.</p><ul><li>A</li><li>B</li><li>C</li></ul>"})
    put("changelog/en/c2.json", {"date": "2025-06-04", "kind": "fix", "title": "Pathing fix", "body": "<p>Mobs walk again.</p>"})
    put("changelog/en/c3.json", {"date": "2025-06-06", "kind": "feature", "title": "New dungeon",
                                 "body": "<p>A new dungeon opens.</p><p>Bring friends.</p>"})
    os.makedirs(_dir(content, "images"), exist_ok=True)
    with open(_dir(content, "images", "launch.png"), "wb") as f:
        f.write(png(320, 180, (200, 150, 60)))
