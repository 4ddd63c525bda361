#!/bin/bash
# Builds the four programs, the stand-ins and the installer's embedded release package into build/.
set -e
cd "$(dirname "$0")"
out=build
version=$(sed -n 's/.*VersionText = "\(.*\)";/\1/p' src/Setup/ReleaseTools.cs)
forms="-r:System.Windows.Forms -r:System.Drawing"
tools="$forms -r:System.Web.Extensions -r:System.IO.Compression -r:Microsoft.CSharp"
rm -rf $out && mkdir -p $out/Application $out/backend $out/package/Application/145.1.2.3
mcs -nologo -target:winexe $forms -out:$out/Renlelia.exe src/Renlelia/Bootstrap.cs
mcs -nologo -target:winexe $forms -out:$out/RenleliaBrowser.exe src/RenleliaBrowser/launcher.cs
mcs -nologo -target:winexe $tools -out:$out/Update.exe src/Update/ReleaseTools.cs
mcs -nologo -out:$out/Application/desktxp.exe stubs/desktxp.cs
cp src/RenleliaBrowser/backend/server.py $out/backend/

# The MoveFileEx stand-in, mapped into Mono's kernel32.dll through a copy of its config.
gcc -shared -fPIC -O2 -o $out/libkernel32.so stubs/movefileex.c
sed "s#<dllmap dll=\"i:kernel32.dll\">#&\n\t\t<dllentry dll=\"$PWD/$out/libkernel32.so\" name=\"MoveFileEx\" target=\"MoveFileEx\"/>#" /etc/mono/config > $out/mono.config

# client.zip: just what ValidateInstalled requires, for version $version.
cp $out/RenleliaBrowser.exe $out/Update.exe $out/package/
cp $out/Application/desktxp.exe $out/package/Application/
: > $out/package/Application/145.1.2.3/resources.pak
printf '%s' "$version" > $out/package/version.txt
printf '%s' "https://api.renlelia.example" > $out/package/backend-origin.txt
(cd $out/package && zip -qr ../client.zip RenleliaBrowser.exe Update.exe version.txt backend-origin.txt Application)

# release.json: the manifest's bytes, signed with the stand-in release key.
sha=$(sha256sum $out/client.zip | cut -d' ' -f1)
printf '{"version": "%s", "url": "https://api.renlelia.example/releases/Renlelia-%s.zip", "sha256": "%s"}' "$version" "$version" "$sha" > $out/manifest.json
openssl dgst -sha256 -sign stubs/release-key.pem -out $out/manifest.sig $out/manifest.json
printf '{"payload": "%s", "signature": "%s"}' "$(base64 -w0 $out/manifest.json)" "$(base64 -w0 $out/manifest.sig)" > $out/release.json

mcs -nologo -target:winexe $tools -out:$out/Setup.exe -resource:$out/client.zip,client.zip -resource:$out/Renlelia.exe,Bootstrap.exe -resource:$out/release.json,release.json src/Setup/ReleaseTools.cs
