# Stand-in for the game's download server: writes DIR/manifest.json (path, size, md5 of each file), then serves DIR on 127.0.0.1:PORT.
import functools, hashlib, http.server, json, os, sys

root, port = sys.argv[1], int(sys.argv[2])
files = []
for folder, _, names in os.walk(root):
    for name in names:
        path = os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/")
        data = open(os.path.join(root, path), "rb").read()
        if path != "manifest.json":
            files.append({"path": path, "size": len(data), "md5": hashlib.md5(data).hexdigest()})
json.dump({"files": files}, open(os.path.join(root, "manifest.json"), "w"))
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)).serve_forever()
