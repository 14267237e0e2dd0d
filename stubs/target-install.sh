# Stand-in for the target application (a host program, not rebuilt): makes its folder and its records.
# Usage: bash stubs/target-install.sh DIR [VERSION]
# DIR gets the three files that SilhouetteTarget.TryValidate looks for (empty); Mono's file registry
# ($MONO_REGISTRY_PATH, default /etc/mono/registry) gets the uninstall record that it looks up and the
# MachineGuid that MachineIdentity reads when WMI gives nothing, as under Mono always.
set -e
dir="$(mkdir -p "$1/resources/python" && cd "$1" && pwd)"
touch "$dir/Silhouette.exe" "$dir/resources/nodes.yaml" "$dir/resources/python/python.exe"
version="${2:-2027.0}"
machine="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft"
record="$machine/windows/currentversion/uninstall/silhouette $version"
mkdir -p "$record" "$machine/cryptography"
cat > "$record/values.xml" <<XML
<values>
<value name="InstallLocation" type="string">$dir</value>
<value name="DisplayVersion" type="string">$version</value>
</values>
XML
guid="$machine/cryptography/values.xml"
[ -f "$guid" ] || printf '<values>\n<value name="MachineGuid" type="string">%s</value>\n</values>\n' "$(cat /proc/sys/kernel/random/uuid)" > "$guid"
echo "$dir"
