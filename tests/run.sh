#!/bin/bash
# Builds the launcher and stubs/libuser32.so, then runs the exe under Mono with
# the stand-ins of stubs/: one case a job, each in a folder of its own.
cd "$(dirname "$0")/.." || exit 1
dotnet build -c Release -nologo -v q || exit 1
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c || exit 1
root=$PWD
base=$(mktemp -d)
export PATH="$root/stubs:$HOME/.dotnet/tools:$PATH" LD_LIBRARY_PATH="$root/stubs"
passed=0 failed=0

# new NAME [SCRIPT]: a folder $d with a copy of the exe in $d/app, SCRIPT as the
# script beside it, and TMPDIR at $d/tmp.
new() {
    d=$base/$1
    mkdir -p "$d/app" "$d/tmp"
    cp "$root/bin/Release/net48/AudioNormalizer.exe" "$d/app/"
    [ -z "$2" ] || echo "$2" > "$d/app/AudioNormalizerGUI.ps1"
    export TMPDIR=$d/tmp
}
# launch: runs the exe; $code is its exit code, $msg what its message boxes said.
launch() { msg=$(cd "$d" && mono "$d/app/AudioNormalizer.exe" 2>&1 >/dev/null); code=$?; }
result() {
    if [ "$2" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1 (exit code $code) $msg"; fi
}

new beside '"$PWD|$env:AUDIONORM_ICON" | Set-Content out.txt'
launch
[ "$code" = 0 ] && [ -z "$msg" ] && [ "$(cat "$d/app/out.txt")" = "$d/app|$d/app/AudioNormalizer.exe" ]
result "a. the script beside the exe runs in its folder with AUDIONORM_ICON" $?

new embedded
launch
cmp "$d/tmp/AudioNormalizer/AudioNormalizerGUI.ps1" src/AudioNormalizerGUI.ps1
result "b. the embedded script is unpacked to TMPDIR/AudioNormalizer" $?

new fails '1..300 | % { [Console]::Error.WriteLine("line $_") }; [Console]::Error.WriteLine("disk on fire"); exit 5'
launch
[ "$code" = 5 ] && [[ $msg = *"stopped unexpectedly (exit code 5)."*"..."*"line 300"*"disk on fire"* && $msg != *"line 1"$'\n'* ]]
result "c. a failing script's exit code and the tail of its output are shown" $?

new nopowershell 'exit 0'
PATH=/usr/bin:/bin launch
[ "$code" = 3 ] && [[ $msg = *"Couldn't start Windows PowerShell"* ]]
result "d. no PowerShell to start" $?

new unpackfails
rmdir "$d/tmp" && touch "$d/tmp"
launch
[ "$code" = 2 ] && [[ $msg = *"Couldn't unpack"* ]]
result "e. the embedded script can't be unpacked" $?

TMPDIR=$base pwsh -NoProfile -Command '$e = $null; [void][System.Management.Automation.Language.Parser]::ParseFile("src/AudioNormalizerGUI.ps1", [ref]$null, [ref]$e); $e; exit $e.Count'
result "f. src/AudioNormalizerGUI.ps1 parses" $?

rm -rf "$base"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
