#!/usr/bin/env python3
# Stand-in for the game's update server, part 1: builds the folder that server.py serves, computing
# every list and hash from the real files each time it runs.
#   clientupdates/version.txt                 the launcher's version (or --version)
#   clientupdates/Update/, clientupdates2/Update/
#                                             Frontier's and Crimson's patch lists (Files.txt with
#                                             path,zip,md5 lines), their zips, BinHash.txt and
#                                             Bin.zip; the first also holds the launcher's
#                                             WebView2 components as <name>.zip
#   clientupdates/fullclient/                 the whole client (Frontier's files and RF_Online.bin)
# Usage: generate.py --out DIR --launcher DIR_WITH_RFLauncher.exe --bin RF_Online.bin [--version V]
import argparse, hashlib, os, shutil, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
FONT_OFFSET, FONT_SIZE, PUSH_BYTE = 0x667AAC, 0x18, 0x2FE699


def md5(data):
    return hashlib.md5(data).hexdigest()


def zip_one(zip_path, name, data):
    os.makedirs(os.path.dirname(zip_path), exist_ok=True)
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(name, data)


def file_list(files, out):
    """files: {windows relative path: bytes}; writes Files.txt and one zip per file under out."""
    lines = []
    for rel, data in sorted(files.items()):
        folder, name = rel.rpartition("\\")[::2]
        zip_name = name + ".zip"
        zip_one(os.path.join(out, *folder.split("\\"), zip_name), name, data)
        lines.append("%s,%s,%s" % (rel, zip_name, md5(data)))
    with open(os.path.join(out, "Files.txt"), "w", newline="\r\n") as f:
        f.write("\n".join(lines) + "\n")


def client_files(name):
    base = os.path.join(HERE, "clients", name)
    files = {}
    for folder, _, names in os.walk(base):
        for n in names:
            path = os.path.join(folder, n)
            files[os.path.relpath(path, base).replace(os.sep, "\\")] = open(path, "rb").read()
    return files


def normalized_hash(data):
    """The hash BinFontPatcher.ComputeNormalizedHash takes: font field and push byte as zero."""
    data = bytearray(data)
    data[FONT_OFFSET:FONT_OFFSET + FONT_SIZE] = bytes(FONT_SIZE)
    data[PUSH_BYTE] = 0
    return md5(bytes(data))


def launcher_version(launcher_dir):
    exe = open(os.path.join(launcher_dir, "RFLauncher.exe"), "rb").read()
    key = "Assembly Version\0".encode("utf-16-le")
    start = exe.index(key) + len(key)
    while exe[start:start + 2] == b"\0\0":
        start += 2
    return exe[start:exe.index(b"\0\0", start) + 1].decode("utf-16-le")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--out", required=True)
    ap.add_argument("--launcher", required=True)
    ap.add_argument("--bin", required=True)
    ap.add_argument("--version")
    a = ap.parse_args()
    shutil.rmtree(a.out, ignore_errors=True)
    updates = os.path.join(a.out, "clientupdates")
    os.makedirs(updates)
    with open(os.path.join(updates, "version.txt"), "w") as f:
        f.write((a.version or launcher_version(a.launcher)) + "\n")

    game = open(a.bin, "rb").read()
    for server, folder in (("frontier", "clientupdates"), ("crimson", "clientupdates2")):
        out = os.path.join(a.out, folder, "Update")
        files = client_files(server)
        files.pop("DataTable\\GameSetting.ini", None)  # the player's own settings are not patched
        file_list(files, out)
        zip_one(os.path.join(out, "Bin.zip"), "RF_Online.bin", game)
        with open(os.path.join(out, "BinHash.txt"), "w", newline="\r\n") as f:
            f.write("RF_Online.bin,Bin.zip,%s\n" % normalized_hash(game))

    full = client_files("frontier")
    full["RF_Online.bin"] = game
    file_list(full, os.path.join(updates, "fullclient"))

    for rel in ("Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
                "runtimes/win-x64/native/WebView2Loader.dll", "runtimes/win-x86/native/WebView2Loader.dll"):
        src = os.path.join(a.launcher, rel)
        zip_one(os.path.join(updates, "Update", rel + ".zip"), os.path.basename(rel), open(src, "rb").read())


if __name__ == "__main__":
    main()
