#!/usr/bin/env python3
"""Renames a dynamic symbol of an ELF64 little-endian shared object linked with
-Wl,--hash-style=sysv: writes NEW over OLD in .dynstr (same length) and rebuilds the SysV .hash
table. Used because GNU ld refuses names containing "@@".
Usage: rename_symbol.py IN OUT OLD NEW"""
import struct, sys

src, dst, old, new = sys.argv[1], sys.argv[2], sys.argv[3].encode(), sys.argv[4].encode()
if len(old) != len(new):
    sys.exit("rename_symbol: OLD and NEW must have the same length")
b = bytearray(open(src, "rb").read())
shoff, = struct.unpack_from("<Q", b, 0x28)
shentsize, shnum, shstrndx = struct.unpack_from("<HHH", b, 0x3A)
secs = [struct.unpack_from("<IIQQQQIIQQ", b, shoff + i * shentsize) for i in range(shnum)]
shstr = secs[shstrndx][4]
name = lambda s: b[shstr + s[0]:b.index(0, shstr + s[0])].decode()
sec = {name(s): s for s in secs}
if ".hash" not in sec or ".gnu.hash" in sec:
    sys.exit("rename_symbol: link with -Wl,--hash-style=sysv")
dynstr, dynsym, hsh = sec[".dynstr"][4], sec[".dynsym"], sec[".hash"][4]
at = b.find(b"\0" + old + b"\0", dynstr, dynstr + sec[".dynstr"][5]) + 1
if at <= 0:
    sys.exit("rename_symbol: %s not found in .dynstr" % old.decode())
nsym = dynsym[5] // 24
names = [struct.unpack_from("<I", b, dynsym[4] + i * 24)[0] for i in range(nsym)]
if any(at < dynstr + n < at + len(old) for n in names):
    sys.exit("rename_symbol: another symbol shares the tail of %s" % old.decode())
b[at:at + len(new)] = new

def elf_hash(s):
    h = 0
    for c in s:
        h = ((h << 4) + c) & 0xFFFFFFFF
        g = h & 0xF0000000
        h = (h ^ (g >> 24)) & ~g & 0xFFFFFFFF
    return h

nbucket, nchain = struct.unpack_from("<II", b, hsh)
bucket, chain = [0] * nbucket, [0] * nchain
for i in range(1, nsym):
    s = b[dynstr + names[i]:b.index(0, dynstr + names[i])]
    k = elf_hash(s) % nbucket
    chain[i], bucket[k] = bucket[k], i
struct.pack_into("<%dI" % (nbucket + nchain), b, hsh + 8, *bucket, *chain)
open(dst, "wb").write(b)
