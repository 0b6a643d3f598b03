#!/usr/bin/env python3
"""Stand-in for the PlannerV web service (the real one can't be had here).

Serves the API the program calls, on 127.0.0.1 only. Every call is
    POST /api/{name}   JSON object in, JSON object out
    headers: Authorization: Bearer <key>, User-Agent, Accept-Language
A key it does not know: 401 {"err": "key"}, for every call.
    me   {app}              -> {name, latest}
    get  {docs: [{k, d}]}   -> {docs: [{k, d, v, body}]}   (never saved: v 0, body {})
    put  {docs: [{k, d, v, body}]} -> {docs: [{k, d, v}]}
         v is the version the body was based on; if any v is not the current one nothing is
         saved: 409 {err: "conflict", docs: [{k, d, v, body}]} with the current copy of each.
    del  {k, d}             -> {v}   (the document becomes empty, with a new version)
A malformed call or document name: 400 {"err": "bad"}.
Documents: day yyyy-MM-dd, week yyyy-Www, month yyyy-MM, goals/base/inbox main.
"""
import argparse, datetime, json, re, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NAMES = {"day": r"\d{4}-\d{2}-\d{2}", "week": r"\d{4}-W\d{2}", "month": r"\d{4}-\d{2}",
         "goals": "main", "base": "main", "inbox": "main"}


class Bad(Exception):
    pass


def name_ok(k, d):
    if not isinstance(k, str) or not isinstance(d, str) or k not in NAMES or not re.fullmatch(NAMES[k], d, re.A):
        return False
    fmt = {"day": "%Y-%m-%d", "month": "%Y-%m"}.get(k)
    if fmt:
        try:
            datetime.datetime.strptime(d, fmt)
        except ValueError:
            return False
    return k != "week" or 1 <= int(d[6:]) <= 53


class Store:
    def __init__(self, path):
        self.path, self.lock, self.docs = path, threading.Lock(), {}
        if path:
            try:
                with open(path, encoding="utf-8") as f:
                    self.docs = json.load(f)
            except FileNotFoundError:
                pass

    def save(self):
        if self.path:
            with open(self.path, "w", encoding="utf-8") as f:
                json.dump(self.docs, f, ensure_ascii=False)

    def mine(self, key):
        return self.docs.setdefault(key, {})

    @staticmethod
    def name(o):
        if not isinstance(o, dict) or not name_ok(o.get("k"), o.get("d")):
            raise Bad()
        return o["k"] + "/" + o["d"]

    def get(self, key, args):
        names = [self.name(o) for o in docs_of(args)]
        with self.lock:
            mine = self.mine(key)
            return {"docs": [copy(n, mine.get(n)) for n in names]}

    def put(self, key, args):
        named = [(self.name(o), o) for o in docs_of(args)]
        for n, o in named:
            if not isinstance(o.get("v"), int) or not isinstance(o.get("body"), dict):
                raise Bad()
        with self.lock:
            mine = self.mine(key)
            stale = [copy(n, mine.get(n)) for n, o in named if o["v"] != mine.get(n, {}).get("v", 0)]
            if stale:
                return 409, {"err": "conflict", "docs": stale}
            out = []
            for n, o in named:
                mine[n] = {"v": o["v"] + 1, "body": o["body"]}
                out.append({"k": o["k"], "d": o["d"], "v": o["v"] + 1})
            self.save()
            return 200, {"docs": out}

    def delete(self, key, args):
        n = self.name(args)
        with self.lock:
            mine = self.mine(key)
            v = mine.get(n, {}).get("v", 0) + 1
            mine[n] = {"v": v, "body": {}}
            self.save()
            return {"v": v}


def docs_of(args):
    docs = args.get("docs")
    if not isinstance(docs, list):
        raise Bad()
    return docs


def copy(n, doc):
    k, d = n.split("/", 1)
    doc = doc or {"v": 0, "body": {}}
    return {"k": k, "d": d, "v": doc["v"], "body": doc["body"]}


def handler(store, keys, latest):
    class Api(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"   # keeps connections open, as a web server does

        def answer(self, status, obj):
            data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_POST(self):
            size = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(size)
            auth = self.headers.get("Authorization", "")
            key = auth[7:] if auth.startswith("Bearer ") else ""
            if key not in keys:
                return self.answer(401, {"err": "key"})
            name = self.path[len("/api/"):] if self.path.startswith("/api/") else ""
            try:
                args = json.loads(raw.decode("utf-8"))
                if not isinstance(args, dict):
                    raise Bad()
                if name == "me":
                    return self.answer(200, {"name": keys[key], "latest": latest})
                if name == "get":
                    return self.answer(200, store.get(key, args))
                if name == "put":
                    return self.answer(*store.put(key, args))
                if name == "del":
                    return self.answer(200, store.delete(key, args))
                raise Bad()
            except (Bad, ValueError):
                return self.answer(400, {"err": "bad"})

        def log_message(self, *a):
            pass

    return Api


def main():
    p = argparse.ArgumentParser(description="Stand-in PlannerV web service on 127.0.0.1")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--key", action="append", default=[], help="KEY=NAME, repeatable")
    p.add_argument("--latest", default="1.0")
    p.add_argument("--data", help="JSON file the documents are kept in")
    a = p.parse_args()
    keys = dict(k.split("=", 1) for k in a.key)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), handler(Store(a.data), keys, a.latest))
    print("PlannerV stand-in on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
