#!/usr/bin/env bash
# Stand-in for Windows' boot counter, which BootSupport.BootIdentifier reads from
# HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters\BootId:
# sets that value in Mono's own registry store (/etc/mono/registry, so as root). Like Windows'
# counter it stays the same within one boot and goes up by one after each reboot: it counts the
# kernel boot ids that this script has seen. Run it once after each boot; stubs/install.sh does.
set -euo pipefail
state=/var/lib/winhost/boot_id
boot=$(cat /proc/sys/kernel/random/boot_id)
key='HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters'
read_id="Microsoft.Win32.Registry.GetValue(@\"$key\", \"BootId\", null)"
if [ "$(cat "$state" 2>/dev/null)" = "$boot" ] && [ "$(csharp -e "print($read_id is int);")" = True ]; then exit 0; fi
csharp -e "Microsoft.Win32.Registry.SetValue(@\"$key\", \"BootId\", ($read_id as int? ?? 0) + 1, Microsoft.Win32.RegistryValueKind.DWord);"
mkdir -p "$(dirname "$state")"
echo "$boot" > "$state"
