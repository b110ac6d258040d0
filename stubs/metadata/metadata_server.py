#!/usr/bin/env python3
"""STAND-IN for a cloud's instance metadata service (the link-local 169.254.169.254 that CloudInfo.cs asks through
curl.exe, Curl.GetMetadata): AWS's IMDS (IMDSv1, and IMDSv2's token flow), GCP's metadata server and Azure's IMDS,
answering from the data file given to it. Python 3 standard library only. The agent is pointed at it with the install
property CLOUD_METADATA_ADDRESS=127.0.0.1:<port> (Parameters.CloudMetadataAddress, default 169.254.169.254).

  python3 metadata_server.py --port 8169 --data instance.json       (HTTP on 127.0.0.1; the file is read at each request)

The data file holds the metadata of the cloud this machine plays, under the key of its vendor (see example.json):
  {"aws":   {"http_tokens": "optional",            # "required": IMDSv2 only, a GET without a token gets 401
             "meta-data": {"instance-id": "i-0abc", "placement": {"availability-zone": "us-east-1a"}, ...},
             "dynamic": {"instance-identity": {"document": {"accountId": "123456789012", ...}}}},
   "gcp":   {"instance": {"id": 123, "machineType": "projects/1/machineTypes/n2-standard-4", ...},
             "project": {"numericProjectId": 1, ...}},    # keys as ?recursive=true prints them (camelCase)
   "azure": {"compute": {"vmId": "...", ...}, "network": {"interface": [...]}}}   # the /metadata/instance document
AWS  /latest/<path>: an object is a folder (GET lists its names, folders with "/"), except "document", served as
     JSON; PUT /latest/api/token with X-aws-ec2-metadata-token-ttl-seconds (1-21600) gives a token, which a GET may
     send in X-aws-ec2-metadata-token (unknown or expired: 401).
GCP  /computeMetadata/v1/<path> needs "Metadata-Flavor: Google" (else 403); path names are the keys in kebab-case
     (machine-type -> machineType), numbers index lists; ?recursive=true (or alt=json) gives JSON, else a value's
     text or a folder's names.
Azure /metadata/instance[/<path>]?api-version=..&format=text|json needs "Metadata: true" (else 400);
     format=text only for a value.
A path the data does not hold answers 404 (HTML for AWS and GCP, JSON for Azure), as those services do."""
import argparse, http.server, json, os, re, secrets, time, urllib.parse

DATA = ""
TOKENS = {}     # IMDSv2 token -> expiry (time.monotonic)


def html(code, title):
    return ('<?xml version="1.0" encoding="iso-8859-1"?>\n<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN"\n'
            '\t"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">\n<html xmlns="http://www.w3.org/1999/xhtml" '
            'xml:lang="en" lang="en">\n <head>\n  <title>%d - %s</title>\n </head>\n <body>\n  <h1>%d - %s</h1>\n </body>\n'
            '</html>\n' % (code, title, code, title))


def walk(node, names, key=lambda n: n):
    """The node at names below node (lists indexed by number), or None."""
    for name in names:
        if isinstance(node, dict) and key(name) in node:
            node = node[key(name)]
        elif isinstance(node, list) and name.isdigit() and int(name) < len(node):
            node = node[int(name)]
        else:
            return None
    return node


def text(value):
    return json.dumps(value) if isinstance(value, bool) else str(value)


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="text/plain", headers=()):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for h in headers:
            self.send_header(*h)
        self.end_headers()
        self.wfile.write(data)

    def data(self):
        with open(DATA, encoding="utf-8") as f:
            return json.load(f)

    def do_PUT(self):
        url = urllib.parse.urlsplit(self.path)
        if self.data().get("aws") is None or url.path != "/latest/api/token":
            return self.reply(404, html(404, "Not Found"), "text/html")
        ttl = self.headers.get("X-aws-ec2-metadata-token-ttl-seconds", "")
        if not ttl.isdigit() or not 1 <= int(ttl) <= 21600:
            return self.reply(400, html(400, "Bad Request"), "text/html")
        token = secrets.token_urlsafe(42)
        TOKENS[token] = time.monotonic() + int(ttl)
        self.reply(200, token, headers=[("X-aws-ec2-metadata-token-ttl-seconds", ttl)])

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        data = self.data()
        names = [n for n in url.path.split("/") if n]
        if data.get("aws") is not None and names[:1] == ["latest"]:
            return self.aws(data["aws"], names[1:])
        if data.get("gcp") is not None and names[:2] == ["computeMetadata", "v1"]:
            return self.gcp(data["gcp"], names[2:], query)
        if data.get("azure") is not None and names[:2] == ["metadata", "instance"]:
            return self.azure(data["azure"], names[2:], query)
        self.reply(404, html(404, "Not Found"), "text/html")

    def aws(self, tree, names):
        token = self.headers.get("X-aws-ec2-metadata-token")
        if token is not None and TOKENS.get(token, 0) < time.monotonic():
            return self.reply(401, html(401, "Unauthorized"), "text/html")
        if token is None and tree.get("http_tokens") == "required":
            return self.reply(401, html(401, "Unauthorized"), "text/html")
        node = walk({k: v for k, v in tree.items() if k != "http_tokens"}, names)
        if node is None:
            return self.reply(404, html(404, "Not Found"), "text/html")
        if names and names[-1] == "document":
            return self.reply(200, json.dumps(node, indent=2, separators=(",", " : ")))
        if isinstance(node, dict):
            return self.reply(200, "\n".join(k + "/" if isinstance(v, dict) else k for k, v in node.items()))
        self.reply(200, text(node))

    def gcp(self, tree, names, query):
        flavor = [("Metadata-Flavor", "Google")]
        if self.headers.get("Metadata-Flavor") != "Google":
            return self.reply(403, "<!DOCTYPE html>\n<html lang=en>\n  <title>Error 403 (Forbidden)!!1</title>\n  <p>Your client does "
                              "not have permission to get URL <code>%s</code> from this server. Missing Metadata-Flavor:Google header."
                              "\n</html>\n" % self.path, "text/html", flavor)
        node = walk(tree, names, lambda n: re.sub(r"-(\w)", lambda m: m.group(1).upper(), n))
        if node is None:
            return self.reply(404, "<!DOCTYPE html>\n<html lang=en>\n  <title>Error 404 (Not Found)!!1</title>\n  <p>The requested "
                              "URL <code>%s</code> was not found on this server.\n</html>\n" % self.path, "text/html", flavor)
        if query.get("recursive") == "true" or query.get("alt") == "json":
            return self.reply(200, json.dumps(node, separators=(",", ":")), "application/json", flavor)
        if isinstance(node, (dict, list)):
            items = node.items() if isinstance(node, dict) else enumerate(node)
            return self.reply(200, "".join(re.sub(r"([A-Z])", lambda m: "-" + m.group(1).lower(), str(k))
                                           + ("/" if isinstance(v, (dict, list)) else "") + "\n" for k, v in items),
                              "application/text", flavor)
        self.reply(200, text(node), "application/text", flavor)

    def azure(self, tree, names, query):
        if self.headers.get("Metadata") != "true":
            return self.reply(400, '{"error":"Bad request. Required metadata header not specified"}', "application/json")
        if "api-version" not in query:
            return self.reply(400, '{"error":"Bad request. api-version was not specified in the request. For more information '
                              'refer to aka.ms/azureimds"}', "application/json")
        node = walk(tree, names)
        if node is None:
            return self.reply(404, '{"error":"Not found"}', "application/json")
        if query.get("format", "json") == "text":
            if isinstance(node, (dict, list)):
                return self.reply(400, '{"error":"Bad request. Query parameter format=text is not supported for this '
                                  'category"}', "application/json")
            return self.reply(200, text(node))
        self.reply(200, json.dumps(node, separators=(",", ":")), "application/json")


def main():
    global DATA
    parser = argparse.ArgumentParser(description="Cloud instance metadata stand-in (AWS, GCP, Azure)")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", required=True, help="the JSON file of the instance's metadata")
    args = parser.parse_args()
    DATA = os.path.abspath(args.data)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
