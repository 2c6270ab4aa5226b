#!/usr/bin/env bash
# Starts the Kogan seller API stand-in (stubs/KoganApi, sample data) on 127.0.0.1:5055 in the background and the example host
# on 127.0.0.1:5000 pointing at it; stops the stand-in when the host exits. Then open http://127.0.0.1:5000/Admin/KoganAccount/List
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"

dotnet build "$root/stubs/KoganApi/KoganApi.csproj" -v q -nologo
dotnet build "$root/examples/KoganHost/KoganHost.csproj" -v q -nologo

dotnet "$root/stubs/KoganApi/bin/Debug/net10.0/KoganApi.dll" --urls http://127.0.0.1:5055 --data "$root/stubs/KoganApi/sample-data.json" &
kogan_pid=$!
trap 'kill "$kogan_pid" 2>/dev/null || true' EXIT

dotnet "$root/examples/KoganHost/bin/Debug/net10.0/KoganHost.dll" --contentRoot "$root/examples/KoganHost" --urls http://127.0.0.1:5000 \
    --shop "$root/examples/KoganHost/shop-data.json" --KoganApi:Url http://127.0.0.1:5055
