# Shared by the Windows program stand-ins in this folder: their state folder (WINSTUB_STATE,
# default ~/.winstub) and a log of every call in it, calls.log, so a run can see what happened.
WINSTUB_STATE="${WINSTUB_STATE:-$HOME/.winstub}"
mkdir -p "$WINSTUB_STATE"
printf '%s\n' "$(basename "$0") $*" >> "$WINSTUB_STATE/calls.log"
