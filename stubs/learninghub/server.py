#!/usr/bin/env python3
"""Stand-in for Learning Hub, the content server that publishes app releases (not the real service).

It builds its release catalogue at start from the sample apps under content/ (one folder per app
with an app.json; sizes and SHA-256 computed from the files), serves the catalogue and the tenants
(from tenants.json) to the one access key it was started with (401 to any other; a key started
as one tenant's gets only that tenant), and serves the release files, a
Platform Tools repository (made at start, its adb being the adb stand-in at a newer version) and
the app update feed from disk with HTTP Range support.
"""
import argparse, hashlib, json, os, re, secrets, shutil, signal, sys, tempfile, urllib.parse, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LARGE_FILE_BYTES = 17 * 1024 * 1024


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as handle:
        for block in iter(lambda: handle.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def make_large_file(path):
    """The one large sample file is made at start, never committed, so that ranged downloads run."""
    if os.path.exists(path) and os.path.getsize(path) == LARGE_FILE_BYTES:
        return
    os.makedirs(os.path.dirname(path), exist_ok=True)
    block = hashlib.sha256(b"selriza sample").digest() * (1 << 15)
    with open(path, "wb") as handle:
        for _ in range(LARGE_FILE_BYTES // len(block)):
            handle.write(block)


def build_catalogue(content_root, base_url):
    releases = []
    for app_key in sorted(os.listdir(content_root)):
        app_dir = os.path.join(content_root, app_key)
        meta_path = os.path.join(app_dir, "app.json")
        if not os.path.isfile(meta_path):
            continue
        with open(meta_path) as handle:
            meta = json.load(handle)
        files_dir = os.path.join(app_dir, "files")
        if meta.get("largeFile"):
            make_large_file(os.path.join(files_dir, meta["largeFile"]))
        layout = meta["layout"]
        modules = [{"id": f"{app_key}-{m['key']}", "key": m["key"], "displayName": m["displayName"],
                    "folder": f"{layout['moduleRoot']}/{m['folder']}"} for m in meta["modules"]]
        files = []
        for folder, _, names in os.walk(files_dir):
            for name in names:
                path = os.path.join(folder, name)
                relative = os.path.relpath(path, files_dir).replace(os.sep, "/")
                module_id = None
                for module in modules:
                    if relative.startswith(f"{layout['contentRoot']}/{module['folder']}/"):
                        module_id = module["id"]
                kind = "apk" if relative.endswith(".apk") else "module" if module_id else "shared"
                files.append({"relativePath": relative, "fileKind": kind, "sizeBytes": os.path.getsize(path),
                              "sha256": sha256(path), "moduleId": module_id,
                              "downloadUrl": f"{base_url}/files/{app_key}/{urllib.parse.quote(relative)}"})
        files.sort(key=lambda item: item["relativePath"])
        manifest_hash = hashlib.sha256("".join(f"{f['relativePath']}:{f['sha256']}\n" for f in files).encode()).hexdigest()
        releases.append({
            "id": f"{app_key}-{meta['version']}",
            "manifestHash": manifest_hash,
            "app": {"key": app_key, "displayName": meta["displayName"], "packageId": meta["packageId"],
                    "androidContentRoot": f"/storage/emulated/0/Android/obb/{meta['packageId']}", "layout": layout},
            "build": {"version": meta["version"], "channel": meta["channel"], "status": "verified",
                      "fileCount": len(files), "totalBytes": sum(f["sizeBytes"] for f in files)},
            "modules": modules,
            "files": files,
        })
    return {"schemaVersion": 1, "releases": releases}


def build_platform_tools(folder, version, adb_stand_in, bad_checksum):
    """A Platform Tools repository listing with one stable package, whose zip holds a
    platform-tools/adb that is the adb stand-in reporting this newer version."""
    os.makedirs(folder, exist_ok=True)
    archive = os.path.join(folder, f"platform-tools_r{version}-linux.zip")
    with zipfile.ZipFile(archive, "w") as zipped:
        entry = zipfile.ZipInfo("platform-tools/adb")
        entry.external_attr = 0o755 << 16
        zipped.writestr(entry, f'#!/bin/sh\nSELRIZA_ADB_VERSION={version} SELRIZA_ADB_EXECUTABLE="$(readlink -f "$0")" exec "{adb_stand_in}" "$@"\n')
    with open(archive, "rb") as handle:
        checksum = hashlib.sha1(handle.read()).hexdigest()
    if bad_checksum:
        checksum = "0" * len(checksum)
    major, minor, micro = version.split(".")
    listing = f"""<?xml version="1.0" encoding="UTF-8"?>
<sdk:sdk-repository xmlns:sdk="http://schemas.android.com/sdk/android/repo/repository2/01">
  <channel id="channel-0">stable</channel>
  <channel id="channel-3">canary</channel>
  <remotePackage path="platform-tools">
    <revision><major>{major}</major><minor>{minor}</minor><micro>{micro}</micro></revision>
    <channelRef ref="channel-0"/>
    <archives>
      <archive>
        <complete><size>{os.path.getsize(archive)}</size><checksum type="sha1">{checksum}</checksum><url>{os.path.basename(archive)}</url></complete>
        <host-os>linux</host-os>
      </archive>
    </archives>
  </remotePackage>
</sdk:sdk-repository>
"""
    with open(os.path.join(folder, "repository2-1.xml"), "w") as handle:
        handle.write(listing)


class Handler(BaseHTTPRequestHandler):
    server_version = "LearningHubStandIn/1"

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlparse(self.path).path)
        if path == "/api/provisioner/releases":
            return self.send_json(self.server.catalogue) if self.authorized() else self.refuse()
        if path == "/api/provisioner/tenants":
            return self.send_json(self.server.tenants()) if self.authorized() else self.refuse()
        for prefix, root in self.server.static_roots.items():
            if path.startswith(prefix):
                return self.send_file(root, path[len(prefix):])
        self.send_error(404)

    def authorized(self):
        return self.headers.get("Authorization", "") == f"Bearer {self.server.key}"

    def refuse(self):
        self.send_json({"error": "The access key was not accepted."}, 401)

    def send_json(self, value, status=200):
        body = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, root, relative):
        path = os.path.realpath(os.path.join(root, relative))
        if not path.startswith(os.path.realpath(root) + os.sep) or not os.path.isfile(path):
            return self.send_error(404)
        size = os.path.getsize(path)
        start, end = 0, size - 1
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if match:
            start = int(match.group(1))
            end = min(int(match.group(2)) if match.group(2) else size - 1, size - 1)
            if start > end:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{size}")
                return self.end_headers()
        self.send_response(206 if match else 200)
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if match:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(path, "rb") as handle:
            handle.seek(start)
            remaining = end - start + 1
            while remaining > 0:
                block = handle.read(min(remaining, 1 << 20))
                if not block:
                    break
                self.wfile.write(block)
                remaining -= len(block)

    def log_message(self, format, *args):
        pass


class LearningHub(ThreadingHTTPServer):
    daemon_threads = True

    def tenants(self):
        """Every tenant, or only its own to a key that was started as one tenant's."""
        with open(os.path.join(HERE, "tenants.json")) as handle:
            tenants = json.load(handle)
        if self.key_tenant is None:
            return {"tenants": tenants, "keyTenantCode": None}
        return {"tenants": [t for t in tenants if t["code"] == self.key_tenant], "keyTenantCode": self.key_tenant}


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--key", default=None, help="the one access key accepted (a new one by default)")
    parser.add_argument("--tenant", default=None, help="the access key belongs to this tenant (a code in tenants.json)")
    parser.add_argument("--content", default=os.path.join(HERE, "content"))
    parser.add_argument("--platform-tools-version", default="36.0.0", help="the stable Platform Tools it lists")
    parser.add_argument("--bad-platform-tools-checksum", action="store_true", help="list a checksum the zip does not have")
    parser.add_argument("--update-feed", help="a folder of Velopack release assets, served under /updates/")
    parser.add_argument("--ready-file", help="written with the base URL and key once serving")
    args = parser.parse_args()

    server = LearningHub(("127.0.0.1", args.port), Handler)
    base_url = f"http://127.0.0.1:{server.server_address[1]}"
    server.key = args.key or "lhk_" + secrets.token_hex(12)
    server.key_tenant = args.tenant
    server.static_roots = {f"/files/{name}/": os.path.join(args.content, name, "files")
                           for name in os.listdir(args.content)}
    server.catalogue = build_catalogue(args.content, base_url)
    platform_tools = tempfile.mkdtemp(prefix="learninghub-platform-tools-")
    build_platform_tools(platform_tools, args.platform_tools_version,
                         os.path.join(os.path.dirname(HERE), "adb", "adb"), args.bad_platform_tools_checksum)
    server.static_roots["/platform-tools/"] = platform_tools
    if args.update_feed:
        server.static_roots["/updates/"] = args.update_feed
    if args.ready_file:
        with open(args.ready_file + ".tmp", "w") as handle:
            json.dump({"baseUrl": base_url, "key": server.key}, handle)
        os.replace(args.ready_file + ".tmp", args.ready_file)
    print(f"Learning Hub stand-in on {base_url}, access key {server.key}", flush=True)
    # Stopped by a signal, it removes the Platform Tools repository it made.
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        server.serve_forever()
    finally:
        shutil.rmtree(platform_tools, ignore_errors=True)


if __name__ == "__main__":
    sys.exit(main())
