#!/usr/bin/env bash
# Builds the Windows-host stand-in (winhost.c) and maps its entry points for Mono in ~/.mono/config.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libwinhost.so" "$here/winhost.c" -l:libfontconfig.so.1 -l:libgdiplus.so.0 -l:libpangocairo-1.0.so.0
mkdir -p ~/.mono
entry() { printf '    <dllentry dll="%s" name="%s" target="%s"/>\n' "$here/libwinhost.so" "$1" "$1"; }
{
  echo '<configuration>'
  echo '  <dllmap dll="gdi32.dll" os="!windows">'
  entry AddFontMemResourceEx
  echo '  </dllmap>'
  echo '  <dllmap dll="user32.dll" os="!windows">'
  for name in SetForegroundWindow GetClipboardSequenceNumber ReleaseCapture SendMessage BeginPaint EndPaint \
      SendInput LockWorkStation RegisterHotKey UnregisterHotKey SetWindowDisplayAffinity \
      OpenInputDesktop SetThreadDesktop CloseDesktop GetUserObjectInformation; do entry "$name"; done
  echo '  </dllmap>'
  echo '  <dllmap dll="kernel32.dll" os="!windows">'
  for name in SetThreadExecutionState WTSGetActiveConsoleSessionId GetNamedPipeClientProcessId; do entry "$name"; done
  echo '  </dllmap>'
  echo '  <dllmap dll="shell32.dll" os="!windows">'
  entry SHGetKnownFolderPath
  echo '  </dllmap>'
  echo '</configuration>'
} > ~/.mono/config
# The BootId registry value that the service side reads (Mono's machine store is written as root).
if [ "$(id -u)" = 0 ]; then "$here/bootid.sh"; else sudo "$here/bootid.sh"; fi
