#!/usr/bin/env python3
"""Stand-in for the publisher's release tooling, which cannot be had here.

Lays out a channel of the stand-in feed under WWW/patcher/<channel>/: manifest.json, manifest.sig
(RSA PKCS#1 v1.5 with SHA-256 over manifest.json's exact bytes, made with openssl and the
stand-in's private key) and every file as files/<sha256>.
Usage (feed.sh publish runs it):
  publish.py WWW KEY game EXE NEWS   the stand-in game EXE as Telredor.exe and generated data, 1.0.0,
                                     sequence 1; the news folder NEWS copied into WWW/patcher/
  publish.py WWW KEY next            the game one sequence on: a file changed, one dropped, one added
  publish.py WWW KEY launcher FOLDER VERSION   every file in FOLDER, QuaneRa.exe the executable
  publish.py WWW KEY bad-signature   the game again, with a signature that does not match
  publish.py WWW KEY older           the game one sequence back
"""
import hashlib
import json
import os
import random
import shutil
import subprocess
import sys

MB = 1024 * 1024


def noise(seed, size):
    """Data that is the same for the same seed, so publishing again changes no hash."""
    return random.Random(seed).randbytes(size)


def sign(key, data):
    return subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=data, check=True,
                          capture_output=True).stdout


def release(www, key, channel, version, sequence, files, executable, bad_signature=False):
    folder = os.path.join(www, "patcher", channel)
    os.makedirs(os.path.join(folder, "files"), exist_ok=True)
    listed = []
    for path in sorted(files):
        data = files[path]
        digest = hashlib.sha256(data).hexdigest()
        with open(os.path.join(folder, "files", digest), "wb") as out:
            out.write(data)
        listed.append({"path": path, "size": len(data), "sha256": digest, "executable": path == executable})
    manifest = json.dumps({"release": {"version": version, "sequence": sequence}, "files": listed}, indent=2).encode()
    signature = sign(key, manifest)
    if bad_signature:
        signature = bytes([signature[0] ^ 1]) + signature[1:]
    with open(os.path.join(folder, "manifest.sig"), "wb") as out:
        out.write(signature)
    with open(os.path.join(folder, "manifest.json"), "wb") as out:
        out.write(manifest)
    print(f"published {channel} {version} (sequence {sequence}, {len(files)} files{', bad signature' if bad_signature else ''})")


def published(www, channel):
    """The channel's current manifest and its files' bytes, read back from the feed folder."""
    folder = os.path.join(www, "patcher", channel)
    with open(os.path.join(folder, "manifest.json"), "rb") as source:
        manifest = json.load(source)
    files = {}
    for file in manifest["files"]:
        with open(os.path.join(folder, "files", file["sha256"]), "rb") as source:
            files[file["path"]] = source.read()
    return manifest["release"], files


def main():
    www, key, command, *rest = sys.argv[1:]
    if command == "game":
        exe, news = rest
        with open(exe, "rb") as source:
            files = {"Telredor.exe": source.read()}
        files.update({"data/world.pak": noise("world", 4 * MB), "data/sounds.pak": noise("sounds", 2 * MB),
                      "data/textures.pak": noise("textures", 2 * MB)})
        release(www, key, "game", "1.0.0", 1, files, "Telredor.exe")
        for name in os.listdir(news):
            if name == "README.md":
                continue
            source, target = os.path.join(news, name), os.path.join(www, "patcher", name)
            if os.path.isdir(source):
                shutil.copytree(source, target, dirs_exist_ok=True)
            else:
                shutil.copyfile(source, target)
    elif command == "launcher":
        folder, version = rest
        try:
            sequence = published(www, "launcher")[0]["sequence"] + 1
        except FileNotFoundError:
            sequence = 1
        files = {}
        for base, _, names in os.walk(folder):
            for name in names:
                path = os.path.join(base, name)
                with open(path, "rb") as source:
                    files[os.path.relpath(path, folder).replace(os.sep, "/")] = source.read()
        release(www, key, "launcher", version, sequence, files, "QuaneRa.exe")
    else:
        info, files = published(www, "game")
        sequence = info["sequence"]
        if command == "next":
            sequence += 1
            files["data/textures.pak"] = noise(f"textures{sequence}", len(files["data/textures.pak"]))
            # Each next release drops what the one before added (the first drops sounds.pak).
            for path in [p for p in files if p == "data/sounds.pak" or p.startswith("data/extra-")]:
                del files[path]
            files[f"data/extra-{sequence}.pak"] = noise(f"extra{sequence}", MB)
            release(www, key, "game", f"1.{sequence - 1}.0", sequence, files, "Telredor.exe")
        elif command == "bad-signature":
            release(www, key, "game", info["version"], sequence, files, "Telredor.exe", bad_signature=True)
        elif command == "older":
            release(www, key, "game", f"0.{sequence - 1}.0", sequence - 1, files, "Telredor.exe")
        else:
            sys.exit(f"unknown release: {command}")


if __name__ == "__main__":
    main()
