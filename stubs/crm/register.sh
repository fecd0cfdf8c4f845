#!/bin/bash
# Stand-in for a CRM server: copies the stand-in site into SITE_DIR and names it in Mono's
# registry as HKLM\Software\Microsoft\MSCRM value WebSitePath, as the server's setup would.
set -e
if [ $# -ne 1 ]; then
	echo "usage: $0 SITE_DIR" >&2
	exit 2
fi
mkdir -p "$1"
cp -R "$(dirname "$0")/site/." "$1"
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/mscrm"
mkdir -p "$key"
echo "<values><value name=\"WebSitePath\" type=\"string\">$(cd "$1" && pwd)</value></values>" > "$key/values.xml"
