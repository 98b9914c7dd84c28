#!/bin/sh
# Installs the stand-ins of Stubs.cs into the launcher's folder $1 and registers webbrowser.exe
# as the http handler in $1/registry, the folder that MONO_REGISTRY_PATH points at.
set -e
dir=$(cd "$1" && pwd)
key="$dir/registry/ClassesRoot/http/shell/open/command"
mkdir -p "$dir/render" "$key"
mcs -out:"$dir/render/智学网校渲染进程.exe" "$(dirname "$0")/Stubs.cs"
for name in kdktcourseliving kdktassistant UploadLogNew webbrowser; do cp "$dir/render/智学网校渲染进程.exe" "$dir/$name.exe"; done
echo "<values><value name=\"\" type=\"string\">&quot;$dir/webbrowser.exe&quot; &quot;%1&quot;</value></values>" > "$key/values.xml"
