#!/usr/bin/env bash
# Runs a command against the OSS stand-ins: a fresh store folder (OSS_STUB_ROOT) and the key pair
# of the example's and tests' settings (OSS_STUB_ACCESS_KEY), each unless already set, and the
# bucket's public read address (oss-public.py) on 127.0.0.1:8765. Exits with the command's code.
set -u
here=$(cd "$(dirname "$0")" && pwd)
own_root=
if [ -z "${OSS_STUB_ROOT:-}" ]; then
  OSS_STUB_ROOT=$(mktemp -d)
  own_root=1
fi
export OSS_STUB_ROOT
export OSS_STUB_ACCESS_KEY=${OSS_STUB_ACCESS_KEY:-demo-key-id:demo-key-secret}
python3 "$here/oss-public.py" &
server=$!
for _ in $(seq 100); do
  (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null && break
  sleep 0.1
done
"$@"
code=$?
kill "$server"
wait "$server" 2>/dev/null
[ -n "$own_root" ] && rm -rf "$OSS_STUB_ROOT"
exit $code
