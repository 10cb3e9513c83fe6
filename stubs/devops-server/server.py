#!/usr/bin/env python3
"""Stand-in for the two servers Switchyard's status check talks to and that can't be reached here:
a NuGet v3 feed and the Azure DevOps Build REST API. Python 3 standard library only; HTTPS only.

Feed (from a folder of .nupkg files; id and version from the .nuspec inside, else from the file name):
  GET /nuget/v3/index.json                          service index with one PackageBaseAddress/3.0.0 resource
  GET /nuget/v3/flatcontainer/{lower id}/index.json {"versions": [...]}, 404 for an unknown id
Builds (from a JSON file the user writes, read again on every request):
  GET /{org}/{project}/_apis/build/builds?repositoryId=&branchName=&resultFilter=&statusFilter=&$top=
The builds file maps "org/project/repository" to that repository's builds, newest first:
  {"myorg/MyProject/LibA": [{"buildNumber": "20260412.3", "sourceVersion": "<commit sha>",
                             "sourceBranch": "refs/heads/main", "status": "completed", "result": "succeeded"}]}
  (status defaults to "completed", result to "succeeded", sourceBranch to "refs/heads/main").
Every request needs a token as HTTP Basic auth (any user name); without one, or with a different one than
--token when that is given, the answer is 401.
"""
import argparse
import base64
import json
import os
import re
import ssl
import sys
import zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

FILE_NAME = re.compile(r"^(?P<id>.+?)\.(?P<version>\d+(?:\.\d+)*(?:-[0-9A-Za-z.-]+)?)\.nupkg$", re.I)


def normalize(version):
    """The form a v3 flat container lists: 3+ numeric parts (a zero 4th dropped), no build metadata, lower case."""
    version = version.split("+")[0].lower()
    nums, sep, pre = version.partition("-")
    parts = nums.split(".")
    while len(parts) < 3:
        parts.append("0")
    if len(parts) == 4 and parts[3] == "0":
        parts.pop()
    return ".".join(str(int(p)) if p.isdigit() else p for p in parts) + sep + pre


def read_package(path):
    """(id, version) of one .nupkg, from its .nuspec, else from the file name; None when neither works."""
    try:
        with zipfile.ZipFile(path) as z:
            spec = next(n for n in z.namelist() if "/" not in n and n.lower().endswith(".nuspec"))
            meta = {el.tag.split("}")[-1]: (el.text or "").strip() for el in ET.fromstring(z.read(spec)).iter()}
            if meta.get("id") and meta.get("version"):
                return meta["id"], meta["version"]
    except (zipfile.BadZipFile, StopIteration, ET.ParseError, OSError):
        pass
    m = FILE_NAME.match(os.path.basename(path))
    return (m["id"], m["version"]) if m else None


def feed_versions(folder):
    """Lower-case package id -> sorted, de-duplicated versions."""
    found = {}
    for root, _, files in os.walk(folder):
        for f in files:
            if f.lower().endswith(".nupkg") and not f.lower().endswith(".snupkg"):
                pkg = read_package(os.path.join(root, f))
                if pkg:
                    found.setdefault(pkg[0].lower(), set()).add(normalize(pkg[1]))
    key = lambda v: ([int(x) for x in v.split("-")[0].split(".")], "-" not in v, v)
    return {k: sorted(v, key=key) for k, v in found.items()}


class Handler(BaseHTTPRequestHandler):
    server_version = "devops-stand-in/1"

    def do_GET(self):
        if not self.authorized():
            return self.send(401, {"message": "a token is required (HTTP Basic auth)"},
                             {"WWW-Authenticate": 'Basic realm="devops-stand-in"'})
        url = urlsplit(self.path)
        path = unquote(url.path)
        base = "https://" + (self.headers.get("Host") or "localhost") + "/nuget/v3/"
        if path == "/nuget/v3/index.json":
            return self.send(200, {"version": "3.0.0", "resources": [
                {"@id": base + "flatcontainer/", "@type": "PackageBaseAddress/3.0.0"}]})
        m = re.fullmatch(r"/nuget/v3/flatcontainer/([^/]+)/index\.json", path)
        if m:
            versions = feed_versions(self.server.packages).get(m[1].lower())
            return self.send(200, {"versions": versions}) if versions else self.send(404, {"message": "not found"})
        m = re.fullmatch(r"/([^/]+)/([^/]+)/_apis/build/builds", path)
        if m:
            return self.send(200, self.builds(m[1], m[2], {k: v[0] for k, v in parse_qs(url.query).items()}))
        return self.send(404, {"message": "not found"})

    def authorized(self):
        scheme, _, value = (self.headers.get("Authorization") or "").partition(" ")
        if scheme.lower() != "basic":
            return False
        try:
            token = base64.b64decode(value, validate=True).decode("utf-8").partition(":")[2]
        except ValueError:
            return False
        return bool(token) and (self.server.token is None or token == self.server.token)

    def builds(self, org, project, q):
        with open(self.server.builds_file, encoding="utf-8") as f:
            table = {k.lower(): v for k, v in json.load(f).items()}
        repo = q.get("repositoryId", "")
        found = []
        for i, b in enumerate(table.get(f"{org}/{project}/{repo}".lower(), [])):
            b = {"status": "completed", "result": "succeeded", "sourceBranch": "refs/heads/main", **b}
            if any(q.get(k) and q[k] != b[f] for k, f in
                   (("branchName", "sourceBranch"), ("resultFilter", "result"), ("statusFilter", "status"))):
                continue
            found.append({"id": i + 1, **b, "repository": {"id": repo, "name": repo, "type": "TfsGit"}})
        found = found[:int(q["$top"])] if q.get("$top") else found
        return {"count": len(found), "value": found}

    def send(self, status, body, headers=None):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        # The request line only; a token never travels in it.
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))


def main():
    p = argparse.ArgumentParser(description="Stand-in NuGet v3 feed and Azure DevOps Build API (HTTPS).")
    p.add_argument("--packages", required=True, help="folder of .nupkg files")
    p.add_argument("--builds", required=True, help="JSON file: {\"org/project/repo\": [builds, newest first]}")
    p.add_argument("--cert", required=True, help="server certificate (PEM)")
    p.add_argument("--key", required=True, help="its private key (PEM)")
    p.add_argument("--port", type=int, default=443)
    p.add_argument("--bind", default="127.0.0.1")
    p.add_argument("--token", help="the only token accepted (default: any non-empty token)")
    a = p.parse_args()
    server = ThreadingHTTPServer((a.bind, a.port), Handler)
    server.packages, server.builds_file, server.token = a.packages, a.builds, a.token
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(a.cert, a.key)
    server.socket = tls.wrap_socket(server.socket, server_side=True)
    print(f"stand-in listening on https://{a.bind}:{a.port} (feed: /nuget/v3/index.json)", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
