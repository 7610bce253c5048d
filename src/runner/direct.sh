#!/usr/bin/env bash
# Runs a recipe's own build.sh for Recomp Cook. DirectBuild starts it with WORK (the kept build
# files), OUT (the game folder), RECIPE (a copy of the recipe) and RECOMP_LIB (lib.sh) set, and
# BuildRunner reads the ## lines it prints. A failing build.sh fails the run with its exit code.
set -euo pipefail
mkdir -p "$WORK" "$OUT"
source "$RECOMP_LIB"
cd "$WORK"
set +e
(set -e; source "$RECIPE/build.sh")
rc=$?
set -e
if [ "$rc" -ne 0 ]; then
    recomp_error "build.sh failed (exit code $rc)"
    exit "$rc"
fi
recomp_done
