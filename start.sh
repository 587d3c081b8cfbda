#!/usr/bin/env bash
# Starts the launcher against the stand-in update server: builds, publishes a server
# folder under run/server with the launcher's own -hash, serves it with
# stubs/update_server.py and runs the launcher from run/client.
set -e
cd "$(dirname "$0")"
[ -n "$DISPLAY" ] || exec xvfb-run -a -s -noreset "$0" "$@"
port=${PORT:-8765}
build=src/bin/Debug/net48
dotnet build SPGameLauncher.slnx -nologo -v q
rm -rf run && mkdir -p run/server/files run/server/spgame_data run/client
cp -r $build/*.exe $build/*.dll $build/*.config stubs/data stubs/Game/bin/Debug/net48/Survival_Project.exe run/server/files/
cp stubs/announce.txt run/server/spgame_data/
echo "Writing run/server/files/hash.json: click OK on \"Hash finished\"."
(cd run/server/files && mono SPGameLauncher.exe -hash)
python3 stubs/update_server.py "$port" run/server &
trap "kill $!" EXIT
cp $build/*.exe $build/*.dll $build/*.config run/client/
cd run/client
http_proxy=http://127.0.0.1:$port mono SPGameLauncher.exe -url http://127.0.0.1:$port/files
