#!/usr/bin/env bash
# Stand-in for the Garnerix installer (syveVel.msi, run as `msiexec /i syveVel.msi PROPERTY=value ...`).
# Lays the built programs into <ProgramFiles(x86)>/Garnerix, points curl.exe there at the system curl,
# writes <CommonApplicationData>/Garnerix/VERSION/Property.xml with the install properties (the CmdLineOption
# names, lower-cased, plus product_type, version, product_code, ...), and registers the services SyveVel and
# DorvoZa (and the product's Uninstall key) in Mono's registry for the Service Control Manager stand-in.
#   usage: bash stubs/installer/install.sh PROGRAM_FILES_X86=/opt/pfx86 CUSTOMERKEY=... SERVER_DOMAIN_NAME=localhost ...
# The services get ProgramFiles(x86), PATH with the stand-in programs of stubs/windows and stubs/mssql first,
# MONO_IOMAP=all (the code's paths with backslashes), and WMI_REPOSITORY, IIS_APPLICATIONHOST_CONFIG, WINDOWS_STUB_DATA, MSSQL_STUB_DATA and
# ORACLE_STUB_DATA as they are in this script's environment (the registry's Environment value of each service).
set -euo pipefail
here=$(cd "$(dirname "$0")/../.." && pwd)
declare -A prop=(
  [CUSTOMERKEY]="" [USE_PROXY]=0 [HTTPS_PROXY]="" [PROXY_PORT]="" [USE_PROXY_CREDENTIAL]=0 [PROXY_USER_NAME]=""
  [PROXY_PASSWORD]="" [IS_SERVER_CERTIFICATE_SIGNED_BY_CA]=1 [IS_PROXY_CERTIFICATE_SIGNED_BY_CA]=1 [NO_UPGRADE]=0
  [ALWAYS_TRACE_SOCKET]=0 [ALWAYS_TRACE_ALL]=0 [SERVER_IP]="" [SERVER_DOMAIN_NAME]="" [GENERATE_NEW_UUID]=0
  [ALLOW_HOSTS_FILE_UPDATE]=0 [INSTALL_SQL_SERVER_PS_MODULE]=0 [PRODUCT_TYPE]=ASSESS [PROXY_AUTHENTICATION_METHOD]=""
  [MAX_NUM_OF_REMOTE_HOSTS]="" [VERSION]=1.0.0 [PRODUCT_CODE]="{6F2B1C3A-8D4E-4B7A-9C1D-2E3F4A5B6C7D}"
  [CLOUD_METADATA_ADDRESS]=127.0.0.1:8169 [CLOUDENDURE_S3_DOMAIN]=localhost
  [PROGRAM_FILES_X86]=/opt/pfx86 [CONFIGURATION]=Debug)
for arg in "$@"; do prop[${arg%%=*}]=${arg#*=}; done

install_dir="${prop[PROGRAM_FILES_X86]}/Garnerix"
root_dir=/usr/share/Garnerix
mkdir -p "$install_dir" "$root_dir/VERSION"
for part in 004_restartservice 001_SyveVel 002_DorvoZa; do
  if [ -d "$here/$part/bin/${prop[CONFIGURATION]}" ]; then
    cp -r "$here/$part/bin/${prop[CONFIGURATION]}/." "$install_dir/"
  fi
done
[ -f "$here/stubs/iphlpapi/libiphlpapi.so" ] && cp "$here/stubs/iphlpapi/libiphlpapi.so" "$install_dir/"
ln -sf "$(command -v curl)" "$install_dir/curl.exe"

{
  echo '<?xml version="1.0" encoding="utf-8"?>'
  echo '<properties>'
  for name in "${!prop[@]}"; do
    case $name in PROGRAM_FILES_X86|CONFIGURATION) continue;; esac
    value=${prop[$name]//&/&amp;}; value=${value//\"/&quot;}; value=${value//</&lt;}
    echo "  <${name,,} value=\"$value\" />"
  done
  echo '</properties>'
} > "$root_dir/VERSION/Property.xml"

env_list="\"ProgramFiles(x86)=${prop[PROGRAM_FILES_X86]}\", "
env_list+="\"PATH=$here/stubs/windows:$here/stubs/mssql:$PATH\", \"MONO_IOMAP=all\", "
for var in WMI_REPOSITORY IIS_APPLICATIONHOST_CONFIG WINDOWS_STUB_DATA MSSQL_STUB_DATA ORACLE_STUB_DATA; do
  value=$(printenv "$var" || true)
  [ -n "$value" ] && env_list+="\"$var=${value//\"/\\\"}\", "
done
script=$(mktemp --suffix=.cs)
cat > "$script" <<EOF
using Microsoft.Win32;
foreach (var svc in new[] { "SyveVel", "DorvoZa" }) {
  if (!System.IO.File.Exists("$install_dir/" + svc + ".exe")) continue;
  var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc);
  key.SetValue("ImagePath", "$install_dir/" + svc + ".exe");
  key.SetValue("DisplayName", svc);
  key.SetValue("Environment", new string[] { $env_list }, RegistryValueKind.MultiString);
  key.Close();
}
var product = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\\${prop[PRODUCT_CODE]}");
product.SetValue("DisplayName", "Garnerix Agent");
product.SetValue("DisplayVersion", "${prop[VERSION]}");
product.SetValue("Publisher", "Garnerix");
product.SetValue("UninstallString", "MsiExec.exe /X${prop[PRODUCT_CODE]}");
product.Close();
EOF
csharp "$script"
rm -f "$script"
echo "Installed into $install_dir; properties in $root_dir/VERSION/Property.xml."
