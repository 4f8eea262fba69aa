#!/usr/bin/env bash
# Builds Updater and runs it under Mono as a user does: one case a job, each in fresh folders.
set -u
cd "$(dirname "$0")/.."
root=$(mktemp -d); trap 'rm -rf "$root"' EXIT
dotnet build -c Release --disable-build-servers -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
built=$PWD/bin/Release/net48/Updater.exe
name=$(sed -n 's/.*ProcessName\.Contains("\([^"]*\)").*/\1/p' src/Program.cs)
passed=0 failed=0

check() { # description, then a command that must succeed
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

app_script() { printf '#!/bin/sh\ntouch "%s/started"\n' "$t"; }

setup() { # an updater folder with the new files, an application folder and a working folder
    t=$(mktemp -d -p "$root")
    mkdir -p "$t/upd/sub" "$t/app" "$t/work"
    cp "$built" "$t/upd/"
    echo new > "$t/upd/A.exe"; echo new > "$t/upd/B.dll"; echo new > "$t/upd/C.txt"
    echo new > "$t/upd/X.vshost.exe"; echo new > "$t/upd/sub/D.dll"
    echo old > "$t/app/A.exe"
    app_script > "$t/app/App"; chmod +x "$t/app/App"
    echo "earlier log" > "$t/work/UpdateLog.txt"
}

update() { (cd "$t/work" && mono "$t/upd/Updater.exe" "$@"); }

started() { for _ in $(seq 20); do [ -e "$t/started" ] && return 0; sleep 0.1; done; return 1; }

updated() { [ "$(cat "$t/app/A.exe")" = new ] && [ -e "$t/app/B.dll" ]; }

logged() { grep -qx -- "$1" "$t/work/UpdateLog.txt"; }

# 1. Update and restart
setup
update "$t/app/App"
check "exe and dll files overwrite the application's" updated
check "txt, vshost, Updater.exe and subfolder files are not copied" \
    '[ "$(ls "$t/app")" = "$(printf "A.exe\nApp\nB.dll")" ]'
check "the application is started again" started
check "the log is appended to" \
    '[ "$(grep -v "^$" "$t/work/UpdateLog.txt")" = "$(printf "earlier log\n---Update Started---\n---Update Ended---")" ]'

# 2. Wait before copying: while a process with the name runs, then while the file is empty
setup
cp "$(command -v sleep)" "$t/$name"
"$t/$name" 3 & update "$t/app/App" & sleep 1.5
check "nothing is copied while the process runs" '! updated'
wait
check "the update goes through once the process ends" 'updated && started'
setup
: > "$t/app/App"
update "$t/app/App" & sleep 1.5
check "nothing is copied while the application file is empty" '! updated'
app_script > "$t/full"; chmod +x "$t/full"; mv "$t/full" "$t/app/App"
wait
check "the update goes through once the file is written" 'updated && started'

# 3. Bad command args
for args in none two missing; do
    setup
    case $args in
        none) update ;;
        two) update "$t/app/App" "$t/app/App" ;;
        missing) update "$t/missing" ;;
    esac
    check "bad args ($args) are logged" 'logged "Bad command args"'
    check "bad args ($args) copy and start nothing" '! updated && ! started'
done

# 4. An exception is logged
setup
chmod -x "$t/app/App"
update "$t/app/App"
check "an exception is logged and the update ends" 'logged "EXCEPTION: .*" && logged "---Update Ended---"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
