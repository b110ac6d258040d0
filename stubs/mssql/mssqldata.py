# Shared by the stand-ins sqlcmd.exe and powershell.exe in this folder (SQL Server is a server we cannot have):
# reads the data file named by MSSQL_STUB_DATA at every run (so a try can change it between readings) and finds
# the instance a connection string names. The data file's format is in README.md here.
import json, os, socket, sys


def load():
    path = os.environ.get("MSSQL_STUB_DATA", "")
    if not path:
        sys.exit("MSSQL_STUB_DATA is not set: it names the data file of the SQL Server stand-ins (stubs/mssql/README.md).")
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def host(data):
    return data.get("server") or socket.gethostname()


def find(data, conn):
    """(name, instance, @@SERVERNAME) of the instance that conn (server[\\instance]) names, or None.
    Matched without regard to case, as SQL Server does. Mono splits Process.Start's argument string with shell
    rules, so an unquoted 'host\\INST' arrives as 'hostINST': that form is taken too."""
    t = conn.strip().lower()
    for name, inst in data.get("instances", {}).items():
        server = inst.get("cluster") or host(data)
        aliases = [server] if inst.get("cluster") else [server, ".", "localhost", "(local)"]
        for s in (a.lower() for a in aliases):
            n = name.lower()
            forms = {s + "\\" + n, s + n} | ({s} if n == "mssqlserver" else set())
            if t in forms:
                return name, inst, server.upper() + ("" if n == "mssqlserver" else "\\" + name)
    return None


def online(db):
    return db.get("status", "Normal") == "Normal"


def login(data):
    return data.get("login", "NT AUTHORITY\\SYSTEM")
