#!/usr/bin/env bash
# Stand-in setup, run as root and safe to run again: installs Mono, Xvfb and xauth, makes and trusts the
# stand-in server's certificate, maps launcher-host.example and oyun.example to this machine, builds the
# stand-in game and its package, writes the manifest signed with the stand-in's own key (which the launcher
# rightly refuses), and starts the stand-in server (sunucu.py) in the background.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v mcs >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || ! command -v cert-sync >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete ca-certificates-mono xvfb xauth >/dev/null
fi
u=uretilen g=www/client/guncelleme
mkdir -p $u/paket/DradeNex/"Adobe AIR/Versions/1.0"
if [ ! -f $u/sunucu.crt ]; then
  # A subject of its own for each certificate, so that Mono finds no older stand-in certificate in its place.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=DradeNex stand-in $(od -An -tx8 -N8 /dev/urandom | tr -d ' ')/CN=launcher-host.example" \
    -addext "subjectAltName=DNS:launcher-host.example,DNS:oyun.example" -keyout $u/sunucu.key -out $u/sunucu.crt 2>/dev/null
fi
if ! cmp -s $u/sunucu.crt /usr/local/share/ca-certificates/dradenex-stand-in.crt; then
  cp $u/sunucu.crt /usr/local/share/ca-certificates/dradenex-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
grep -q "launcher-host.example" /etc/hosts || echo "127.0.0.1 launcher-host.example oyun.example" >> /etc/hosts
# The game's package: DradeNex.exe with an empty Main.swf and Adobe AIR.dll, in a folder of its own.
mcs -nologo -out:$u/paket/DradeNex/DradeNex.exe oyun/Oyun.cs
: > $u/paket/DradeNex/Main.swf; : > "$u/paket/DradeNex/Adobe AIR/Versions/1.0/Adobe AIR.dll"
surum=1.2.0
rm -f $g/DradeNex-*.zip
(cd $u/paket && python3 -c "import os, sys, zipfile
with zipfile.ZipFile(sys.argv[1], 'w', zipfile.ZIP_DEFLATED) as z:
    [z.write(os.path.join(d, f)) for d, _, fs in os.walk('DradeNex') for f in fs]" ../../$g/DradeNex-$surum.zip)
# The served launcher update stands in as a copy of the stand-in game's exe.
cp $u/paket/DradeNex/DradeNex.exe $g/DradeNex-baslatici.exe
[ -f $u/imza.key ] || openssl genrsa -out $u/imza.key 2048 2>/dev/null
adres=https://launcher-host.example/client/guncelleme
printf 'surum=%s\npaket=%s\nboyut=%s\nsha256=%s\nbaslatici=%s\nbaslatici_sha256=%s\n' $surum $adres/DradeNex-$surum.zip \
  $(stat -c %s $g/DradeNex-$surum.zip) $(sha256sum $g/DradeNex-$surum.zip | cut -d' ' -f1) \
  $adres/DradeNex-baslatici.exe $(sha256sum $g/DradeNex-baslatici.exe | cut -d' ' -f1) > $g/manifest.txt
openssl dgst -sha256 -sign $u/imza.key $g/manifest.txt | base64 -w0 > $g/manifest.txt.sig
pkill -f "python3 .*sunucu.py" || true
sleep 0.5
: > $u/raporlar.jsonl
setsid nohup python3 "$PWD/sunucu.py" > $u/sunucu.log 2>&1 < /dev/null &
for i in $(seq 50); do curl -sf -o /dev/null https://launcher-host.example/client/guncelleme/manifest.txt && exit 0; sleep 0.2; done
echo "the stand-in server did not answer" >&2; cat $u/sunucu.log >&2; exit 1
