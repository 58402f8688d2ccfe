#!/usr/bin/env bash
# 建置並啟動 CoveredTrader (Mono) 與它需要的 stubs/ 替身；沒有顯示器時在 Xvfb 上執行。
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/CoveredTrader/CoveredTrader.csproj -v q -nologo
export MONO_IOMAP=all
# Selenium Manager 只找本機的 chromedriver 與 chromium，不上網下載
export SE_OFFLINE=true
# Chromium 以 root 執行需要 --no-sandbox：Debian 的 /usr/bin/chromium 只從 /etc/chromium.d/ 取得 CHROMIUM_FLAGS
if [ "$(id -u)" = 0 ] && [ -d /etc/chromium.d ]; then
    echo 'export CHROMIUM_FLAGS="$CHROMIUM_FLAGS --no-sandbox"' > /etc/chromium.d/no-sandbox
fi
app=src/CoveredTrader/bin/Debug/net48/CoveredTrader.exe
# 授權伺服器替身 (stubs/LicenceServer) 與程式一起啟動，程式結束後停止
sh stubs/LicenceServer/licence-server.sh start
trap 'sh stubs/LicenceServer/licence-server.sh stop' EXIT
if [ -n "${DISPLAY:-}" ]; then
    mono "$app"
else
    xvfb-run -a -s "-screen 0 1280x1024x24" mono "$app"
fi
