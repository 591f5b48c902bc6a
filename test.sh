#!/usr/bin/env bash
# Starts the site with start.sh (which installs and builds), waits until it answers,
# runs the tests against it, stops it and exits with the tests' result.
cd "$(dirname "$0")"
bash start.sh &
site=$!
until curl -sf -o /dev/null http://127.0.0.1:8080/; do
    kill -0 "$site" 2>/dev/null || { echo "start.sh stopped"; exit 1; }
    sleep 1
done
dotnet test tests/ProductWeb.Tests
result=$?
kill "$site"
wait "$site"
exit $result
