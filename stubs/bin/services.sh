# Shared by the service stand-ins (sc.exe, net.exe): one folder per service under
# $WINSTUB_STATE/services, with the files status (RUNNING or STOPPED), start (auto, delayed-auto,
# demand or disabled) and binpath.
services="$WINSTUB_STATE/services"
mkdir -p "$services"
svc_dir() { printf '%s/%s' "$services" "$1"; }
svc_exists() { [ -n "$1" ] && [ -d "$(svc_dir "$1")" ]; }
svc_get() { cat "$(svc_dir "$1")/$2" 2>/dev/null; }
svc_set() { printf '%s\n' "$3" > "$(svc_dir "$1")/$2"; }
