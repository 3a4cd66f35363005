#!/usr/bin/env bash
# Runs the example against the Xero stand-in (stubs/XeroStub) on this machine.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q example/Example.csproj
dotnet build -v q stubs/XeroStub
files=$(mktemp -d)
echo "A sample WorkflowMax document." > "$files/sample.txt"
port=${PORT:-5055}
url=http://127.0.0.1:$port
mono stubs/XeroStub/bin/Debug/net452/XeroStub.exe $port demo-client demo-secret demo-code "Demo Company" demo@example.com demo-password "$files" &
stub_pid=$!
trap 'kill $stub_pid; rm -rf "$files"' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done

bin=example/bin/Debug/net452
echo "WFMRequestTokenCode=demo-code" > $bin/WFMSettings.txt
export WFM_TOKEN_URL=$url/connect/token WFM_CONNECTIONS_URL=$url/connections WFM_LOGIN_URL=$url/identity/user/login
mono $bin/Example.exe demo-client demo-secret https://localhost/callback "Demo Company" demo@example.com demo-password $url/files/sample.txt
