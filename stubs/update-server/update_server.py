#!/usr/bin/env python3
"""Stand-in for the launcher's release server (the one outside piece): a static HTTPS file server on
https://localhost:8443/ serving www/ beside this file, and `publish`, which puts a release of an
application folder there (zip, SHA-256, latest.json).

  python3 stubs/update-server/update_server.py serve
  python3 stubs/update-server/update_server.py publish FOLDER --app demo --application-id demo-stable --channel stable --version 1.0.0 --exe Demo.exe

At its first start `serve` makes a certificate for localhost with openssl and has the machine trust
it (update-ca-certificates, which Debian's ca-certificates-mono hands on to Mono): run it as root.
"""
import argparse, functools, hashlib, http.server, json, os, shutil, ssl, subprocess, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
WWW, CERTS = os.path.join(HERE, "www"), os.path.join(HERE, "certs")
BASE = "https://localhost:8443/"


def certificate():
    cert, key = os.path.join(CERTS, "localhost.crt"), os.path.join(CERTS, "localhost.key")
    if not os.path.exists(cert):
        os.makedirs(CERTS, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=localhost",
                        "-addext", "subjectAltName=DNS:localhost", "-addext", "basicConstraints=critical,CA:TRUE",
                        "-keyout", key, "-out", cert], check=True)
        shutil.copy(cert, "/usr/local/share/ca-certificates/braderio-update-server.crt")
        subprocess.run(["update-ca-certificates"], check=True)
    return cert, key


def serve(args):
    os.makedirs(WWW, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate())
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=WWW)
    server = http.server.ThreadingHTTPServer(("localhost", 8443), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving", WWW, "on", BASE, flush=True)
    server.serve_forever()


def publish(args):
    folder = os.path.join(WWW, args.app, args.channel)
    os.makedirs(folder, exist_ok=True)
    package = os.path.join(folder, f"{args.app}-{args.version}.zip")
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, names in os.walk(args.folder):
            for name in names:
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, args.folder))
    with open(package, "rb") as data:
        sha256 = hashlib.sha256(data.read()).hexdigest()
    manifest = {"applicationId": args.application_id, "channel": args.channel, "version": args.version,
                "packageUrl": f"{BASE}{args.app}/{args.channel}/{os.path.basename(package)}",
                "sha256": sha256, "mainExecutable": args.exe}
    with open(os.path.join(folder, "latest.json"), "w") as out:
        json.dump(manifest, out, indent=2)
    print(json.dumps(manifest, indent=2))


parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
commands = parser.add_subparsers(required=True)
commands.add_parser("serve").set_defaults(run=serve)
release = commands.add_parser("publish")
release.add_argument("folder")
release.add_argument("--app", required=True)
release.add_argument("--application-id", required=True)
release.add_argument("--channel", default="stable")
release.add_argument("--version", required=True)
release.add_argument("--exe", required=True)
release.set_defaults(run=publish)
arguments = parser.parse_args()
arguments.run(arguments)
