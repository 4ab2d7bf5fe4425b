#!/usr/bin/env bash
# Builds every project of the solution and lays out the web site in out/site:
# the demo's pages and web.config, bin/ with its own and the library assemblies,
# and the client files that the libraries serve.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build EvnoLix.sln -nologo -v q -clp:ErrorsOnly
site=out/site
rm -rf "$site"; mkdir -p "$site/bin"
cp -r EvnoLixDemo/web/. "$site/"
for d in EvnoLix EvnoLix.ImageEditor EvnoLixDemo; do
    [ -d "$d/bin/Debug" ] && cp "$d"/bin/Debug/*.dll "$site/bin/"
done
# The gdi32 stand-in for the PDF converter (stubs/gdi32), mapped by EvnoLix.dll.config.
gcc -shared -fPIC -O2 -o "$site/bin/libgdi32stub.so" stubs/gdi32/gdi32.c
sed "s#@BIN@#$(pwd)/$site/bin#g" stubs/gdi32/EvnoLix.dll.config > "$site/bin/EvnoLix.dll.config"
for d in EvnoLix/client EvnoLix.ImageEditor/client; do
    if [ -d "$d" ]; then mkdir -p "$site/EvnoLixClient"; cp -r "$d/." "$site/EvnoLixClient/"; fi
done
# The upload temp folder of web.config (EvnoLixTempPath), writable by the site.
mkdir -p "$site/UploaderTemp"
# Content folders the editor dialogs browse (the templates folder comes with the demo).
mkdir -p "$site/Uploads/Files" "$site/Uploads/Images" "$site/Uploads/Templates"
# working copies of the image editor (EvnoLixClient/ImageEditor/ImageEditor.aspx)
mkdir -p "$site/App_Data/ImageEditorTemp"
echo "site laid out in $(pwd)/$site"
