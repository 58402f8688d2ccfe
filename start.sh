#!/usr/bin/env bash
# 建置並啟動 CoveredTrader (Mono)；沒有顯示器時在 Xvfb 上執行。
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/CoveredTrader/CoveredTrader.csproj -v q -nologo
export MONO_IOMAP=all
# Selenium Manager 只找本機的 chromedriver 與 chromium，不上網下載
export SE_OFFLINE=true
app=src/CoveredTrader/bin/Debug/net48/CoveredTrader.exe
if [ -n "${DISPLAY:-}" ]; then
    mono "$app"
else
    xvfb-run -a -s "-screen 0 1280x1024x24" mono "$app"
fi
