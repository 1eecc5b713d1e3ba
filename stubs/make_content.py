#!/usr/bin/env python3
"""Writes a sample content folder for the stand-in server: calls sample(content) of every stand-in
module present (portal, cdn, addons, launcher_update, client_manifest).
Usage: python3 make_content.py [DIR]   (default: stubs/content)
"""
import importlib
import os
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, HERE)
content = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "content"))
for name in ["portal", "cdn", "addons", "launcher_update", "client_manifest"]:
    if os.path.isfile(os.path.join(HERE, name + ".py")):
        importlib.import_module(name).sample(content)
        print("sample written:", name)
print("content folder:", content)
