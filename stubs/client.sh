#!/usr/bin/env bash
# Builds the shop client and starts it against the stand-ins of start.sh (under Xvfb where there is no
# display). Where the client has no settings yet, they are written through its own GetParamter.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q -nologo "$top/src/WeiShopClient.csproj" >/dev/null
cd "$top/src/bin/Debug/net48"
if [[ ! -f WeiShopClient.cfg ]]; then
  merchant=${WEISHOP_DATA:-$top/stubs/WeiShopServer/data}/merchant.json
  company=$(sed -n 's/.*"company": *"\([^"]*\)".*/\1/p' "$merchant")
  password=$(sed -n 's/.*"password": *"\([^"]*\)".*/\1/p' "$merchant")
  csharp -e 'var t = System.Reflection.Assembly.LoadFrom("WeiShopClient.exe").GetType("WeiShopClient.GetParamter");
    System.Func<string, object> e = s => t.GetMethod("strEncrypt").Invoke(null, new object[] { s });
    t.GetMethod("setPara").Invoke(null, new object[] { e("127.0.0.1:'"${WEB_PORT:-18080}"'"), e("'"$company"'"), e("'"$password"'"),
      e("127.0.0.1,'"${SQL_PORT:-14330}"'#ELRERIX7_01"), e("sa#") });' >/dev/null
fi
if [[ -z ${DISPLAY:-} ]]; then
  exec env MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono WeiShopClient.exe
fi
MONO_IOMAP=all exec mono WeiShopClient.exe
