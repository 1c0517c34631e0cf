#!/usr/bin/env bash
# Start command of the RalsaNex Tester under Mono. Stand-ins: SoftHSM2 for the token and its PKCS#11
# driver (links named after the products' driver files point at libsofthsm2.so), Mono's registry for
# the Windows registry (kept under $TESTER_HOME/registry; the stand-in software is entered there as
# installed, and Java when a java command is on the machine).
# Usage: RalsaNex.Tester/run.sh   (state, token and logs under $TESTER_HOME, default ~/.ralsanex-tester)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
home=${TESTER_HOME:-$HOME/.ralsanex-tester}
lib=/usr/lib/softhsm/libsofthsm2.so
[ -f "$home/token/softhsm2.conf" ] || bash "$here/../stubs/make-token.sh" "$home/token"
mkdir -p "$home/drivers"
for driver in eTPKCS11.dll gclib.dll; do ln -sf "$lib" "$home/drivers/$driver"; done
export MONO_REGISTRY_PATH="$home/registry"
java=$(java -version 2>&1 | sed -n 's/.*version "\([0-9]*\)\.[0-9]*\.\([0-9]*\).*/Java \1 Update \2/p' | head -1 || true)
csharp -e "foreach (string[] s in new[] { new[] { \"SoftHSM-SafeNet\", \"SafeNet Authentication Client 10 (SoftHSM2 stand-in)\" }, new[] { \"SoftHSM-Genuine\", \"Genuine (SoftHSM2 stand-in)\" }, new[] { \"Java\", \"$java\" } }) if (s[1] != \"\") { var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\\" + s[0]); k.SetValue(\"DisplayName\", s[1]); k.SetValue(\"Publisher\", \"stand-in\"); k.SetValue(\"DisplayVersion\", \"1.0\"); k.Close(); }" >/dev/null
export LD_LIBRARY_PATH="$home/drivers${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" SOFTHSM2_CONF="$home/token/softhsm2.conf"
cd "$home"
exec mono "$here/bin/Debug/net48/RalsaNex.Tester.exe"
