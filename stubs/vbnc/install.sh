#!/bin/bash
# Installs the vbnc stand-in (stubs/vbnc/vbnc) as /usr/bin/vbnc, after
# restoring tools.csproj so that NuGet puts Roslyn's vbc.exe
# (Microsoft.Net.Compilers.Toolset 5.12.0, tasks/net472/vbc.exe) in the
# package cache (${NUGET_PACKAGES:-$HOME/.nuget/packages}) where vbnc looks
# for it. Safe to run again. Run as root.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
pkgroot="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
vbc="$pkgroot/microsoft.net.compilers.toolset/5.12.0/tasks/net472/vbc.exe"

export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
dotnet restore "$here/tools.csproj"

if [ ! -f "$vbc" ]; then
    echo "install.sh: restore did not produce $vbc" >&2
    exit 1
fi
command -v mono >/dev/null || echo "install.sh: warning: mono is not on PATH; vbnc needs it" >&2

install -m 0755 "$here/vbnc" /usr/bin/vbnc
echo "installed /usr/bin/vbnc -> mono $vbc"
