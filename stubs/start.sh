#!/usr/bin/env bash
# Starts the program here: stubs/start.sh [FOLDER] [PORT]
# Builds the program and the service stand-in, prepares FOLDER (parameter file, SQLite database
# from src/schema.sql and stubs/sample.sql, the service's endpoints.csv: each only where FOLDER
# lacks it), links the unzip stand-in there under its Windows name, then runs the security
# service stand-in on 127.0.0.1:PORT and the program in FOLDER. Stopping this script stops both.
set -e
folder=${1:-run}
port=${2:-8790}
key=sample-key    # the API_KEY of stubs/sample.sql
mkdir -p "$folder"
folder=$(cd "$folder" && pwd)
root=$(cd "$(dirname "$0")/.." && pwd)

dotnet build "$root/src/Security.csproj" -nologo -v q -o "$root/build/app"
dotnet build "$root/stubs/SecurityService/SecurityService.csproj" -nologo -v q -o "$root/build/service"

cd "$folder"
parameters='C:\Users\SeldaNor\AppData\DatabaseParameter.txt'
[ -e "$parameters" ] || printf 'Server Name:SQLEXPRESS\nDatabase Name:CAC\n' > "$parameters"
[ -e CAC.db ] || sed "s/@PORT@/$port/" "$root/src/schema.sql" "$root/stubs/sample.sql" | sqlite3 CAC.db
[ -e endpoints.csv ] || cp "$root/stubs/endpoints.csv" .
ln -sf "$root/stubs/unzipfile.sh" 'C:\Program Files (x86)\SeldaNor\CACmanager\App\unzip\unzipfile.exe'

dotnet "$root/build/service/SecurityService.dll" "$port" endpoints.csv "$key" &
service=$!
trap 'kill $service $program 2>/dev/null' EXIT INT TERM
# The program syncs its endpoints once at start, so the service must be listening first.
for i in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    kill -0 $service
    sleep 0.1
done
dotnet "$root/build/app/Security.dll" &
program=$!
wait $program
