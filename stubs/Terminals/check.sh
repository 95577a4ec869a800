#!/bin/bash
# Check of the terminal stand-ins (stubs/Terminals): each library exports exactly the functions
# 010 imports (DllImport in 010's *DLL.cs) from the DLL it stands in for. The answers are tested
# through the TService's own code in tests/Terminals.Tests.
set -e
cd "$(dirname "$0")"
SRC=../../010_RENBETIXTService/src/TerminalLayer/Models
fail=0
for pair in "ITX_KOMM.DLL:libitx_komm.so" "ACX_KOMM.DLL:libacx_komm.so" "DFComDLL.dll:libdfcom.so"; do
  dll=${pair%%:*}; lib=${pair#*:}
  want=$(cat $SRC/*/*DLL.cs | tr -d '\r' | awk -v dll="$dll" '
    /DllImport\(/ { on = index($0, dll) > 0; ep = ""; if (match($0, /EntryPoint *= *"[^"]*"/)) { ep = substr($0, RSTART, RLENGTH); gsub(/EntryPoint *= *|"/, "", ep) } next }
    on && /extern/ { if (ep == "") { s = $0; sub(/\(.*/, "", s); n = split(s, w, " "); ep = w[n] } print ep; on = 0 }' | sort)
  have=$(nm -D --defined-only $lib | awk '$2 == "T" { print $3 }' | sort)
  if [ "$want" = "$have" ]; then echo "exports $lib: $(echo "$want" | wc -l) as imported from $dll"
  else echo "exports $lib differ from $dll imports:"; diff -u <(echo "$want") <(echo "$have") || true; fail=1; fi
done
exit $fail
