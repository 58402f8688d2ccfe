#!/usr/bin/env bash
# 建置並執行全部測試 (xunit, net48, Mono)；表單測試在 Xvfb 上執行。
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Selenium Manager 只找本機的 chromedriver 與 chromium，不上網下載
export SE_OFFLINE=true
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/CoveredTrader.Tests
