#!/bin/sh
# Stand-in for the product's PowerShell install script (a host program that is not rebuilt here).
# Prints the status lines of the file given as $1 one at a time with a short pause, then exits
# with the exit code given as $2 (default 0).
while IFS= read -r line || [ -n "$line" ]; do
  printf '%s\n' "$line"
  sleep 0.3
done < "$1"
exit "${2:-0}"
