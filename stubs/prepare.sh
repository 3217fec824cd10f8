#!/usr/bin/env bash
# Prepares the stand-ins: zips the stand-in Tor and Debian's Privoxy into stubs/site/ as the tools
# site's archives, and starts stubs/serve.py (tools site and address service) on 127.0.0.1:$STUB_PORT
# unless it already answers there.
set -euo pipefail
cd "$(dirname "$0")"
STUB_PORT=${STUB_PORT:-8500}
mkdir -p site build
dotnet publish tor -c Release -o build/tor --nologo -v q
version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' tor/tor.csproj)
rm -f site/tor-*.zip
(cd build/tor && zip -q "../../site/tor-$version.zip" tor tor.dll tor.runtimeconfig.json tor.deps.json)
if ! ls site/privoxy-*.zip >/dev/null 2>&1; then
  (cd build && rm -f privoxy_*.deb && apt-get download privoxy >/dev/null 2>&1 && dpkg-deb -x privoxy_*.deb privoxy)
  version=$(dpkg-deb -f build/privoxy_*.deb Version | sed 's/-[^-]*$//')
  zip -q -j "site/privoxy-$version.zip" build/privoxy/usr/sbin/privoxy
fi
if ! curl -s -o /dev/null "http://127.0.0.1:$STUB_PORT/ip"; then
  nohup python3 serve.py site "$STUB_PORT" >build/serve.log 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$STUB_PORT/ip" && break; sleep 0.1; done
fi
