#!/usr/bin/env python3
"""STAND-IN for the Garnerix server (the server that commands the agents): not the real server rebuilt,
a plain stand-in answering the agent's curl calls (Curl.cs, ConnectionChecker.cs) in the shapes the agent
parses, and keeping every request it received. Python 3 standard library only; see README.md.

  python3 garnerix_server.py [--port 443] [--data ./server-data] [--domain garnerix.test]
  env: GARNERIX_SERVER_PORT / _DATA / _DOMAIN. HTTPS on 127.0.0.1, self-signed cert (CN = domain) made by
  openssl at first start (<data>/cert.pem, key.pem): the agent needs IS_SERVER_CERTIFICATE_SIGNED_BY_CA=0.

  GET  /api/test        -> "Server is up and running!"
  POST /api/register    file=Register.xml -> <syveVelResponse><registerAgentResponse key="OK"><systemKey>
                        KEY</systemKey></registerAgentResponse></syveVelResponse> ("ALREADY REGISTERED" and
                        the same KEY when the <uuid> is in registered.json; <data>/register_error -> refusal)
  POST /api/operation   operation=ON|OFF -> "OK operation=ON"
  POST /api/upload      file filename ... -> "File Successfully Uploaded!", kept as uploads/<filename>
                        (<data>/upload_error present -> an error body, so the agent keeps its DATA files)
  POST /api/download    filename -> downloads/<filename>;  GET /api/download/<name> or GET /<path> ->
                        downloads/<path> or downloads/<basename> (the -L GET downloads, e.g. the S3 URL)
  POST /api/connections -> connections.txt less blank/'#' lines: one "host:port" a line (read by ScanConnection)
  POST /api/status      file=Status.xml -> built from commands.json at each request, e.g.
        <?xml version="1.0" encoding="UTF-8"?>
        <syveVelResponse>
          <commandList value="SCAN_CONNECTION, SET_WATCHDOG_STATUS_SEND_INTERVAL=5"/>
          <oneTimeCommandList value="UPGRADE=syveVel.msi" seq="0"/>
          <commandOption>{"SWITCH_PRODUCT": {"productType": "ASSESS", ...}}</commandOption>
          <cloudEndureInstallationOptions>--region us-east-1 ...</cloudEndureInstallationOptions>
        </syveVelResponse>
        (the last element only when set). "seq": "auto" sends the <nextSeq> of Status.xml (0 if none) and
        then empties oneTimeCommandList in commands.json (recorded under "delivered"); a number is sent
        as it is and the list is kept (the agent runs it once, when seq equals its own next seq)."""
import argparse, datetime, http.server, json, os, re, ssl, subprocess, threading, urllib.parse, uuid
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape, quoteattr

LOCK = threading.Lock()
DATA = "."
DEFAULT_COMMANDS = {"commandList": [], "oneTimeCommandList": [], "seq": "auto", "commandOption": "",
                    "cloudEndureInstallationOptions": None}


def path(*p):
    return os.path.join(DATA, *p)


def read_json(name, default):
    try:
        with open(path(name), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def write_json(name, obj):
    tmp = path(name + ".tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, indent=2)
        f.write("\n")
    os.replace(tmp, path(name))


def parse_multipart(body, content_type):
    """Returns ({field: text}, {field: (filename, bytes)}) from a multipart/form-data body."""
    m = re.search(r'boundary="?([^";]+)"?', content_type or "")
    fields, files = {}, {}
    if not m:
        return fields, files
    for part in body.split(b"--" + m.group(1).encode())[1:]:
        if part.startswith(b"--"):
            break
        head, _, data = part[2:].partition(b"\r\n\r\n")
        if data.endswith(b"\r\n"):
            data = data[:-2]
        disp = head.decode("utf-8", "replace")
        name = re.search(r'\bname="([^"]*)"', disp)
        fname = re.search(r'\bfilename="([^"]*)"', disp)
        if not name:
            continue
        if fname:
            files[name.group(1)] = (fname.group(1), data)
        else:
            fields[name.group(1)] = data.decode("utf-8", "replace")
    return fields, files


def xml_text(data, tag):
    try:
        node = ET.fromstring(data).find(".//" + tag)
        return (node.text or "").strip() if node is not None else ""
    except ET.ParseError:
        return ""


def as_list(v):
    return [s.strip() for s in v.split(",")] if isinstance(v, str) else [str(s).strip() for s in v or []]


def status_reply(status_xml, syskey):
    with LOCK:
        try:
            cmd = read_json("commands.json", DEFAULT_COMMANDS)
        except ValueError as e:  # half-edited file: a reply without commandList makes the agent do nothing
            return "<syveVelResponse><error>%s</error></syveVelResponse>" % escape("commands.json: " + str(e))
        once = [s for s in as_list(cmd.get("oneTimeCommandList")) if s]
        seq = cmd.get("seq", "auto")
        if seq in ("auto", None, ""):
            n = xml_text(status_xml, "nextSeq")
            seq = int(n) if n.lstrip("-").isdigit() else 0
            if once:
                cmd["oneTimeCommandList"] = []
                cmd["delivered"] = {"time": now(), "syskey": syskey, "oneTimeCommandList": once, "seq": seq}
                write_json("commands.json", cmd)
    opt = cmd.get("commandOption") or ""
    if not isinstance(opt, str):
        opt = json.dumps(opt)
    out = ['<?xml version="1.0" encoding="UTF-8"?>', "<syveVelResponse>",
           "  <commandList value=%s/>" % quoteattr(", ".join(s for s in as_list(cmd.get("commandList")) if s)),
           "  <oneTimeCommandList value=%s seq=%s/>" % (quoteattr(", ".join(once)), quoteattr(str(seq))),
           "  <commandOption>%s</commandOption>" % escape(opt)]
    if cmd.get("cloudEndureInstallationOptions"):
        out.append("  <cloudEndureInstallationOptions>%s</cloudEndureInstallationOptions>"
                   % escape(cmd["cloudEndureInstallationOptions"]))
    return "\n".join(out + ["</syveVelResponse>", ""])


def now():
    return datetime.datetime.now().isoformat(timespec="milliseconds")


def find_download(name):
    root = os.path.realpath(path("downloads"))
    name = name.replace("\\", "/").lstrip("/")
    for cand in (name, os.path.basename(name)):
        full = os.path.realpath(os.path.join(root, cand))
        if cand and full.startswith(root + os.sep) and os.path.isfile(full):
            return full
    return None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # so that curl's "Expect: 100-continue" is answered at once

    def reply(self, code, body, ctype="text/plain; charset=utf-8"):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True
        return code

    def log_request_entry(self, code, fields, files, saved=None):
        entry = {"time": now(), "client": self.client_address[0], "method": self.command, "path": self.path,
                 "fields": fields, "files": [{"field": k, "filename": v[0], "size": len(v[1])}
                                             for k, v in files.items()], "reply": code}
        if saved:
            entry["saved"] = saved
        with LOCK, open(path("requests.log"), "a", encoding="utf-8") as f:
            f.write(json.dumps(entry) + "\n")

    def do_GET(self):
        p = urllib.parse.unquote(self.path.split("?")[0])
        if p.rstrip("/") == "/api/test":
            code = self.reply(200, "Server is up and running!\n")
        else:
            name = p[len("/api/download/"):] if p.startswith("/api/download/") else p
            code = self.send_file(name)
        self.log_request_entry(code, {}, {})

    def send_file(self, name):
        f = find_download(name)
        if not f:  # no -f in the agent's curl: this body is saved as the file
            return self.reply(404, "File not found: %s\n" % name)
        with open(f, "rb") as fh:
            return self.reply(200, fh.read(), "application/octet-stream")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        fields, files = parse_multipart(body, self.headers.get("Content-Type"))
        p, saved = self.path.split("?")[0].rstrip("/"), None
        if p == "/api/register":
            code, saved = self.register(files)
        elif p == "/api/operation":
            code = self.reply(200, "OK operation=%s\n" % fields.get("operation", ""))
        elif p == "/api/status":
            status_xml = files.get("file", ("", b""))[1]
            if status_xml:
                with open(path("last-status.xml"), "wb") as f:
                    f.write(status_xml)
                saved = "nextSeq=" + xml_text(status_xml, "nextSeq")
            code = self.reply(200, status_reply(status_xml, fields.get("syskey", "")), "application/xml")
        elif p == "/api/upload":
            code, saved = self.upload(fields, files)
        elif p == "/api/download":
            code = self.send_file(fields.get("filename", ""))
        elif p == "/api/connections":
            try:
                with open(path("connections.txt"), encoding="utf-8") as f:
                    lines = [l.strip() for l in f if l.strip() and not l.strip().startswith("#")]
            except FileNotFoundError:
                lines = []
            code = self.reply(200, "".join(l + "\n" for l in lines))
        else:
            code = self.reply(404, "Not found\n")
        self.log_request_entry(code, fields, files, saved)

    def register(self, files):
        data = files.get("file", ("", b""))[1]
        if os.path.exists(path("register_error")):
            return self.reply(200, '<syveVelResponse><registerAgentResponse key="INVALID CUSTOMER KEY">'
                                   "</registerAgentResponse></syveVelResponse>\n", "application/xml"), None
        uid = xml_text(data, "uuid")
        with LOCK:
            reg = read_json("registered.json", {})
            state = "ALREADY REGISTERED" if uid and uid in reg else "OK"
            key = reg.get(uid) or uuid.uuid4().hex
            if uid:
                reg[uid] = key
                write_json("registered.json", reg)
        body = ('<?xml version="1.0" encoding="UTF-8"?>\n<syveVelResponse><registerAgentResponse key=%s>'
                "<systemKey>%s</systemKey></registerAgentResponse></syveVelResponse>\n" % (quoteattr(state), key))
        return self.reply(200, body, "application/xml"), "uuid=%s key=%s %s" % (uid, key, state)

    def upload(self, fields, files):
        if os.path.exists(path("upload_error")):
            return self.reply(500, "Upload failed (stand-in: upload_error is present)\n"), None
        if "file" not in files:
            return self.reply(400, "No file field\n"), None
        name = os.path.basename((fields.get("filename") or files["file"][0]).replace("\\", "/"))
        if name in ("", ".", ".."):
            return self.reply(400, "Bad filename\n"), None
        with open(path("uploads", name), "wb") as f:
            f.write(files["file"][1])
        return self.reply(200, "File Successfully Uploaded!\n"), "uploads/" + name

    def log_message(self, fmt, *args):
        print("%s %s" % (now(), fmt % args), flush=True)


def main():
    global DATA
    ap = argparse.ArgumentParser(description="Stand-in for the Garnerix server.")
    ap.add_argument("--port", type=int, default=int(os.environ.get("GARNERIX_SERVER_PORT", "443")))
    ap.add_argument("--data", default=os.environ.get("GARNERIX_SERVER_DATA", "./server-data"))
    ap.add_argument("--domain", default=os.environ.get("GARNERIX_SERVER_DOMAIN", "garnerix.test"))
    a = ap.parse_args()
    DATA = os.path.abspath(a.data)
    for d in ("uploads", "downloads"):
        os.makedirs(path(d), exist_ok=True)
    if not os.path.exists(path("commands.json")):
        write_json("commands.json", DEFAULT_COMMANDS)
    if not os.path.exists(path("connections.txt")):
        with open(path("connections.txt"), "w") as f:
            f.write("# One host:port per line, e.g. 127.0.0.1:22 ('#' lines and blank lines are not sent)\n")
    if not os.path.exists(path("cert.pem")):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", path("key.pem"), "-out", path("cert.pem"), "-subj", "/CN=" + a.domain,
                        "-addext", "subjectAltName=DNS:%s,IP:127.0.0.1" % a.domain], check=True,
                       stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(path("cert.pem"), path("key.pem"))
    srv = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    print("Garnerix server stand-in: https://127.0.0.1:%d (domain %s), data %s" % (a.port, a.domain, DATA),
          flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
