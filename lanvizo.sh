#!/bin/sh
# Starts the launcher under Mono with the stand-ins of stubs/ (see README.md): builds when there is no
# build yet, copies the stand-in XAMPP folder to ~/xampp when it is not there, and puts the browser and
# the firewall stand-ins where the launcher looks for them.
aqui=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all PATH="$aqui/stubs/bin:$PATH"
chrome=${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application
mkdir -p "$chrome" && cp "$aqui/stubs/chrome.exe" "$chrome/"
[ -d "$HOME/xampp" ] || cp -r "$aqui/stubs/xampp" "$HOME/xampp"
echo "Pasta do XAMPP: $HOME/xampp"
exe=$aqui/bin/Debug/net48/LanviZo.exe
[ -f "$exe" ] || dotnet build "$aqui/LanviZo.csproj" >&2 || exit 1
[ -n "$DISPLAY" ] && exec mono "$exe" "$@"
exec xvfb-run -a mono "$exe" "$@"
