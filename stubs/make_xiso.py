#!/usr/bin/env python3
"""Stand-in for the player's own Xbox 360 disc image, which the launcher's install row
(Select ISO) and `--prepare --game` read. Builds a small XDVDFS image from a folder you lay out
(put a default.xex in it): "MICROSOFT*XBOX*MEDIA" at sector 32 of the game partition, directory
entries as a binary tree. The partition starts at 0 (a trimmed image) or, with --full, further
in, as on a full disc image (the file is sparse there).
  python3 stubs/make_xiso.py FOLDER IMAGE.iso [--full]"""
import os
import struct
import sys

SECTOR = 2048
FULL_START = 0xFD90000


def sectors(size):
    return (size + SECTOR - 1) // SECTOR


class Node:
    def __init__(self, path):
        self.path = path
        self.children = sorted(os.listdir(path), key=str.upper) if os.path.isdir(path) else None
        self.sector = 0
        self.size = os.path.getsize(path) if self.children is None else 0


def tree_order(names):
    """The balanced binary tree over the sorted names, as (name, left, right) index triples."""
    order = []

    def build(lo, hi):
        if lo >= hi:
            return None
        mid = (lo + hi) // 2
        me = len(order)
        order.append([names[mid], None, None])
        order[me][1] = build(lo, mid)
        order[me][2] = build(mid + 1, hi)
        return me

    build(0, len(names))
    return order


def table_for(node, nodes):
    """The directory's entries, each at a 4-byte boundary and none across a sector."""
    order = tree_order(node.children)
    offsets, at = [], 0
    for name, _, _ in order:
        length = (14 + len(name) + 3) & ~3
        if at // SECTOR != (at + length - 1) // SECTOR:
            at = (at // SECTOR + 1) * SECTOR
        offsets.append(at)
        at += length
    table = bytearray(b"\xff" * (sectors(at) * SECTOR if at else 0))
    for index, (name, left, right) in enumerate(order):
        child = nodes[os.path.join(node.path, name)]
        entry = struct.pack("<HHIIBB", offsets[left] // 4 if left is not None else 0,
                            offsets[right] // 4 if right is not None else 0, child.sector, child.size,
                            0x10 if child.children is not None else 0x20, len(name)) + name.encode("ascii")
        table[offsets[index]:offsets[index] + len(entry)] = entry + b"\0" * (-len(entry) % 4)
    return bytes(table)


def main():
    folder, image = sys.argv[1], sys.argv[2]
    start = FULL_START if "--full" in sys.argv[3:] else 0
    nodes = {}
    for path, dirs, files in os.walk(folder):
        for name in [path] + [os.path.join(path, n) for n in dirs + files]:
            nodes.setdefault(name, Node(name))
    # Directory sizes first (they depend only on the names), then sectors for everything.
    for node in nodes.values():
        if node.children is not None:
            node.size = len(table_for(node, nodes))
    next_sector = 33
    for node in sorted(nodes.values(), key=lambda n: (n.children is None, n.path)):
        node.sector = next_sector
        next_sector += sectors(node.size)
    root = nodes[folder]
    with open(image, "wb") as out:
        volume = b"MICROSOFT*XBOX*MEDIA" + struct.pack("<II", root.sector, root.size) + b"\0" * 8
        volume += b"\0" * (0x7EC - len(volume)) + b"MICROSOFT*XBOX*MEDIA"
        out.seek(start + 32 * SECTOR)
        out.write(volume + b"\0" * (SECTOR - len(volume)))
        for node in nodes.values():
            out.seek(start + node.sector * SECTOR)
            if node.children is not None:
                out.write(table_for(node, nodes))
            else:
                with open(node.path, "rb") as data:
                    out.write(data.read())
        out.truncate(start + next_sector * SECTOR)


if __name__ == "__main__":
    main()
