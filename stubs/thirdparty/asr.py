#!/usr/bin/env python3
# Stand-in for Azure Site Recovery's programs that ASR.cs runs, one script under four names (symlinks here):
#   UNIFIEDSETUP.EXE   the Configuration Server's Unified Setup (from AsrConfigurationServerInstaller.exe /x:)
#   UNIFIEDAGENT.EXE   the Mobility Service installer (from AsrAgentInstaller.exe /x:)
#   UnifiedAgentConfigurator.exe  registers the Mobility Service with a Configuration Server
#   cdpcli.exe         --registermt: registers the master target
# Each does in Mono's registry (MONO_REGISTRY_PATH, default /etc/mono/registry) and the files what ASR.cs checks
# afterwards, at the paths ASR.cs builds (Mono's ProgramData is /usr/share; File.Exists keeps a "\" in the name, while
# Process.Start, and file reads under MONO_IOMAP=all, turn it into "/": a file checked is laid under both), and prints
# what it parses. Data: <WINDOWS_STUB_DATA>/thirdparty.json: "service_image" (the services' ImagePath),
# "asr": {"configuration_servers": {"<ip>": "<passphrase>"}} (README.md here). Exit 1 on an error.
import datetime, json, os, re, secrets, sys
from xml.sax.saxutils import escape

PROGRAMDATA = "/usr/share"
REGISTRY = os.path.join(os.environ.get("MONO_REGISTRY_PATH", "/etc/mono/registry"), "LocalMachine")
UNINSTALL = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"
CS_PRODUCTS = {"Microsoft Azure Recovery Services Agent": "{A6D0B0F2-5C61-4BCB-8E0E-1A4F8D8B7E01}",
               "Microsoft Azure Site Recovery Mobility Service/Master Target Server": "{275197FC-14FD-4560-A5EB-38217F80CBD1}",
               "Microsoft Azure Site Recovery Provider": "{DB0A8C5A-5C2B-4D7C-9C5F-1B7E4C1E2F02}",
               "Microsoft Azure Site Recovery Configuration/Process Server": "{DDE2B1C4-7E4A-4E3B-8F63-2B9C1D0E3F03}",
               "Microsoft Azure Site Recovery Configuration/Process Server Dependencies": "{5C6E3A1B-2D4F-4A8B-9E7C-3D0F1B2A4F04}"}
MOBILITY = "Microsoft Azure Site Recovery Mobility Service/Master Target Server"
PASSPHRASE = PROGRAMDATA + "\\Microsoft Azure Site Recovery\\private\\connection.passphrase"
CDPCLI = PROGRAMDATA + "/ASR/agent/cdpcli.exe"          # run: Mono's Process.Start turns the "\\" of a path into "/"
VXAGENT = "SOFTWARE\\SV Systems\\VxAgent"
VALUED = {"servermode", "installlocation", "mysqlcredsfilepath", "vaultcredsfilepath", "envtype", "proxysettingsfilepath",
          "role", "platform", "cstype", "csendpoint", "passphrasefilepath"}


def key_dir(key):
    return os.path.join(REGISTRY, *key.lower().split("\\"))


def set_key(key, values):
    os.makedirs(key_dir(key), exist_ok=True)
    with open(os.path.join(key_dir(key), "values.xml"), "w", encoding="utf-8") as f:
        f.write("<values>\n" + "".join('<value name="%s"\ntype="string">%s</value>\n' % (k, escape(v))
                                       for k, v in values.items()) + "</values>\n")


def get_value(key, name):
    try:
        text = open(os.path.join(key_dir(key), "values.xml"), encoding="utf-8").read()
    except OSError:
        return None
    m = re.search(r'<value name="%s"\s+type="string">([^<]*)</value>' % re.escape(name), text)
    return m and m.group(1).replace("&lt;", "<").replace("&gt;", ">").replace("&amp;", "&")


def data():
    path = os.path.join(os.environ.get("WINDOWS_STUB_DATA", ""), "thirdparty.json")
    return json.load(open(path, encoding="utf-8")) if os.path.isfile(path) else {}


def options(args):
    opts, i = {}, 0
    while i < len(args):
        name = args[i].lstrip("/").lower()
        opts[name] = args[i + 1] if name in VALUED and i + 1 < len(args) else True
        i += 2 if name in VALUED else 1
    return opts


def log(name, lines):
    os.makedirs(os.path.join(PROGRAMDATA, "ASRSetupLogs"), exist_ok=True)
    stamp = datetime.datetime.now().strftime("%m-%d-%Y %H:%M:%S")
    with open(os.path.join(PROGRAMDATA, "ASRSetupLogs", name), "a", encoding="utf-8") as f:
        f.write("".join("%s Always:\t%s\n" % (stamp, l) for l in ["Trace Session Started"] + lines))


def fail(logname, message):
    log(logname, [message])
    print(message)
    return 1


def product(name, code):
    set_key(UNINSTALL + code, {"DisplayName": name, "Publisher": "Microsoft Corporation", "DisplayVersion": "9.54.0.0",
                               "UninstallString": "MsiExec.exe /X" + code})


def service(name, image):
    set_key("SYSTEM\\CurrentControlSet\\Services\\" + name, {"ImagePath": image, "DisplayName": name})


def unified_setup(o):
    logname = "ASRUnifiedSetup.log"
    if "acceptthirdpartyeula" not in o:
        return fail(logname, "The third-party EULA must be accepted (/AcceptThirdpartyEULA).")
    if str(o.get("servermode")).upper() not in ("CS", "CSPS") or str(o.get("envtype")).lower() not in ("vmware", "nonvmware"):
        return fail(logname, "ServerMode must be CS or CSPS and EnvType VMware or NonVMware.")
    creds = open(o["mysqlcredsfilepath"]).read() if os.path.isfile(str(o.get("mysqlcredsfilepath"))) else ""
    if len(re.findall(r'^MySQL(Root|User)Password = "[^"]+"', creds, re.M)) != 2:
        return fail(logname, "The MySQL credentials file does not give MySQLRootPassword and MySQLUserPassword.")
    vault = str(o.get("vaultcredsfilepath"))
    if not os.path.isfile(vault) or not open(vault).read().strip():
        return fail(logname, "The vault credentials file is missing or empty.")
    if os.path.isdir(key_dir(UNINSTALL + CS_PRODUCTS["Microsoft Azure Site Recovery Configuration/Process Server"])):
        print("All the components of Azure Site Recovery Unified Setup are already installed.")
        return 2
    image = data().get("service_image", "")
    for name, code in CS_PRODUCTS.items():
        product(name, code)
    for name in ("obengine", "cxprocessserver", "svagents", "dra", "tmansvc"):
        service(name, image)
    set_key("SOFTWARE\\Microsoft\\Azure Site Recovery\\Registration", {"VaultCredentials": vault})
    real = PASSPHRASE.replace("\\", "/")     # ASR.cs checks the name with "\" and reads (MONO_IOMAP=all) the "/" one
    os.makedirs(os.path.dirname(real), exist_ok=True)
    with open(real, "w") as f:
        f.write(secrets.token_urlsafe(12))
    if not os.path.lexists(PASSPHRASE):
        os.symlink(real, PASSPHRASE)
    log(logname, ["Installed %s" % n for n in CS_PRODUCTS] + ["Registered with the vault."])
    print("Azure Site Recovery Unified Setup has succeeded.")
    return 0


def unified_agent(o):
    logname = "ASRUnifiedAgentInstaller.log"
    if str(o.get("role")).upper() not in ("MS", "MT", "AGENT") or str(o.get("platform")).lower() not in ("vmware", "azure"):
        return fail(logname, "Role must be MS, MT or Agent and Platform VmWare or Azure.")
    location = str(o.get("installlocation", ""))
    if not location or location is True:
        return fail(logname, "InstallLocation is missing.")
    me = os.path.realpath(__file__)
    for path in (location + "/agent/UnifiedAgentConfigurator.exe", CDPCLI):
        os.makedirs(os.path.dirname(path) or ".", exist_ok=True)
        if os.path.lexists(path):
            os.remove(path)
        os.symlink(me, path)
    product(MOBILITY, CS_PRODUCTS[MOBILITY])
    for name in ("InMage Scout Application Service", "svagents"):
        service(name, data().get("service_image", ""))
    log(logname, ["Installed %s in %s" % (MOBILITY, location)])
    print("%s installation has succeeded." % MOBILITY)
    return 0


def configurator(o):
    logname = "ASRUnifiedAgentConfigurator.log"
    print("Vaidating configuration parameters...")
    ip, path = str(o.get("csendpoint")), str(o.get("passphrasefilepath"))
    if not os.path.isdir(key_dir(UNINSTALL + CS_PRODUCTS[MOBILITY])):
        return fail(logname, "The Mobility Service is not installed.")
    passphrase = open(path).read().strip() if os.path.isfile(path) else ""
    known = data().get("asr", {}).get("configuration_servers", {})
    if ip not in known:
        return fail(logname, "Failed to connect to the configuration server %s." % ip)
    if passphrase != known[ip]:
        return fail(logname, "The passphrase is not valid for the configuration server %s." % ip)
    set_key(VXAGENT, {"CSEndPoint": ip})
    log(logname, ["Registered with the configuration server %s." % ip])
    print("Validating configuration succeeded. Registered with the configuration server %s." % ip)
    return 0


def cdpcli(args):
    if args != ["--registermt"]:
        print("usage: cdpcli --registermt")
        return 1
    ip = get_value(VXAGENT, "CSEndPoint")
    if not ip:
        print("Registration failed: the agent is not registered with a configuration server.")
        return 1
    print("Registering the master target with the configuration server %s." % ip)
    print("Registration suceeded")
    return 0


def main(argv):
    name = os.path.basename(argv[0]).lower()
    name = name[name.rfind("\\") + 1:]
    tools = {"unifiedsetup.exe": lambda: unified_setup(options(argv[1:])),
             "unifiedagent.exe": lambda: unified_agent(options(argv[1:])),
             "unifiedagentconfigurator.exe": lambda: configurator(options(argv[1:])),
             "cdpcli.exe": lambda: cdpcli(argv[1:])}
    if name not in tools:
        print("ASR stand-in: run it as one of " + ", ".join(tools), file=sys.stderr)
        return 1
    return tools[name]()


if __name__ == "__main__":
    sys.exit(main(sys.argv))
