#!/bin/bash
# Stand-in for inserting a new, empty USB flash drive (see stubs/DriveInfo.cs): makes the folder LETTER: in the
# current directory, empty but for "System Volume Information/IndexerVolumeGUID", which holds a new GUID in
# UTF-16 as Windows writes it. Usage: insert-drive.sh [LETTER]  (default: the first free letter from E)
set -e
letter=${1%:}
if [ -z "$letter" ]; then
  for l in {E..Z}; do [ -e "$l:" ] || { letter=$l; break; }; done
fi
[ -e "$letter:" ] && { echo "drive $letter: is already inserted" >&2; exit 1; }
mkdir -p "$letter:/System Volume Information"
printf '\xff\xfe' > "$letter:/System Volume Information/IndexerVolumeGUID"
printf '{%s}' "$(cat /proc/sys/kernel/random/uuid | tr a-f A-F)" | iconv -t UTF-16LE >> "$letter:/System Volume Information/IndexerVolumeGUID"
echo "$letter:"
