#!/bin/bash
# Заглушка сайта игры: настоящего сайта здесь нет. Собирает заглушку игры
# (stubs/Pirates.cs), кладёт её в архив download/pirates.zip, пишет к нему
# download/version.json (сборка, дата, размер, SHA-256) и рядом news.json,
# затем отдаёт всё это на 127.0.0.1, пока его не остановят.
# stubs/portal.sh [BUILD] [PORT]   (по умолчанию 1.0 и 8765)
set -euo pipefail
build=${1:-1.0}
port=${2:-8765}
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

mkdir -p "$work/Pirates" "$work/site/download"
mcs -nologo -out:"$work/Pirates/Pirates.exe" "$here/Pirates.cs"
printf '%s\n' "$build" > "$work/Pirates/build-id.txt"
(cd "$work" && python3 -m zipfile -c site/download/pirates.zip Pirates)
cp "$here/portal/news.json" "$work/site/news.json"

zip="$work/site/download/pirates.zip"
size=$(stat -c %s "$zip")
sha=$(sha256sum "$zip" | cut -d' ' -f1)
cat > "$work/site/download/version.json" <<JSON
{"build": "$build", "date": "$(date +%d.%m.%Y)", "pc": {"file": "pirates.zip", "size": $size, "sha256": "$sha"}}
JSON

echo "Сайт-заглушка: сборка $build на http://127.0.0.1:$port"
cd "$work/site"
python3 -m http.server "$port" --bind 127.0.0.1
