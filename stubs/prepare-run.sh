#!/usr/bin/env bash
# Prepares a data folder for a run of the panel and the MELNOZO server on this machine with the
# stand-ins in stubs/, starts the game's web API stand-in, and prints the environment to use:
#   eval "$(bash stubs/prepare-run.sh /tmp/cwo-run)"
# DIR/root is CWO_ROOT (run-mitm, run-emu with the world-server stand-ins, run-forge, CWO/tools with
# the relay stand-in), DIR/beta is CWO_BETA_DIR (installed.json, the game stand-in), DIR/data is the
# LocalApplicationData (XDG_DATA_HOME) with the official launcher stand-in.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
dir=$(mkdir -p "${1:?usage: prepare-run.sh DIR [API_PORT]}" && cd "$1" && pwd)
api_port=${2:-5380}
root=$dir/root beta=$dir/beta data=$dir/data release=r1

mkdir -p "$root"/{run-mitm/recordings,run-emu,run-forge,CWO/tools} "$beta/releases/$release" \
    "$data/com.lanvono.launcher/games/cube-world-omega" "$data/Lanvono/CubeWorldOmega"
cp "$stubs/udp_relay.py" "$root/CWO/tools/udp_relay.py"
cp "$stubs/TortaLix.Game.exe" "$stubs/dtls_term.exe" "$root/run-emu/"
dotnet build "$stubs/TortaLix.Game" -o "$root/run-emu/world-server" > "$dir/world-server-build.log"
printf '{"channelRelease":"beta-%s","active":"%s","generation":1}\n' "$release" "$release" > "$beta/installed.json"
cp "$stubs/cubeworld.exe" "$beta/releases/$release/cubeworld.exe"
echo "0.2.5" > "$beta/releases/$release/game-version.txt"
cp "$stubs/launcher.exe" "$data/com.lanvono.launcher/launcher.exe"
ln -sfn "$beta/releases/$release" "$data/com.lanvono.launcher/games/cube-world-omega/beta"

python3 "$stubs/game-web-api.py" "$api_port" > "$dir/game-web-api.log" 2>&1 &

cat <<EOF
export CWO_ROOT='$root' CWO_BETA_DIR='$beta' XDG_DATA_HOME='$data'
export CWOE_API_ORIGIN='http://127.0.0.1:$api_port' CWO_PYTHON='$(command -v python3)'
export CWO_RELAY_UPSTREAM='127.0.0.3:1235'
EOF
