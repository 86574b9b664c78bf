#!/usr/bin/env python3
"""Writes the built-in test patterns that Test Patterns embeds (run once here; not part of the build).

For each pattern NAME: NAME.yuv.gz, a gzip of one 1920x1080 UYVY frame (4,147,200 bytes, video range, BT.709),
and NAME.png, its 176x99 RGB icon for the pattern list.
"""
import gzip, struct, zlib

WIDTH, HEIGHT = 1920, 1080
ICON_WIDTH, ICON_HEIGHT = 176, 99

# 75 % colour bars, left to right, and a flat 50 % grey, as R'G'B' from 0 to 1.
BARS = [(.75, .75, .75), (.75, .75, 0), (0, .75, .75), (0, .75, 0), (.75, 0, .75), (.75, 0, 0), (0, 0, .75), (0, 0, 0)]
PATTERNS = {"Bars": BARS, "Grey": [(.5, .5, .5)]}


def uyvy(r, g, b):
    """One pixel pair of a flat colour: U Y V Y bytes, BT.709 matrix, video range."""
    y = .2126 * r + .7152 * g + .0722 * b
    u, v = (b - y) / 1.8556, (r - y) / 1.5748
    y8 = round(16 + 219 * y)
    return bytes([round(128 + 224 * u), y8, round(128 + 224 * v), y8])


def line(colours, width, pixel):
    """A line of equal vertical stripes; pixel(colour) gives the bytes of one pixel (or pixel pair)."""
    return b"".join(pixel(colours[x * len(colours) // width]) for x in range(width))


def png(width, height, row):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\0" + row for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b""))


for name, colours in PATTERNS.items():
    frame = line(colours, WIDTH // 2, lambda c: uyvy(*c)) * HEIGHT
    assert len(frame) == WIDTH * HEIGHT * 2
    with open(name + ".yuv.gz", "wb") as f:
        f.write(gzip.compress(frame, 9, mtime=0))
    with open(name + ".png", "wb") as f:
        f.write(png(ICON_WIDTH, ICON_HEIGHT, line(colours, ICON_WIDTH, lambda c: bytes(round(255 * v) for v in c))))
