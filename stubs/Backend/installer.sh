#!/bin/sh
# Stand-in for the app's backend: the fake "update installer" served by stubs/Backend.
line="update 1.1.0 installed on $(date '+%Y-%m-%d %H:%M:%S')"
echo "$line" > "${TMPDIR:-/tmp}/update-installed.txt"
echo "$line"
