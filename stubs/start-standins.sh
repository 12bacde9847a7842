#!/usr/bin/env bash
# Start script for a run on this machine (as root): the SQL Server stand-in with src/Schema.sql and
# the sample data, the licence-server stand-in, and Debian's FTP server (pyftpdlib), each in the
# background with its log in $RUN; the sample settings files go into $RUN, the parent folder of
# the service's program folder $RUN/app.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=${RUN:-/tmp/yedek-run}
# The FTP server's one user: BackupWorker.ftpUser and ftpPassword as they stand.
FTP_USER='zggiyodmoB|ieg{2dqptptw2dqp2ut'
FTP_PASSWORD='iq}rfy0\jjymn/ksgvh<'

# The host names that the code holds (ftpHost, the licence URL's host) point here.
for host in zggiy0fsnrrvu0fsn0wv api.erpvendor.example; do
  grep -q "^127.0.0.1 $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

pkill -f SqlServerStandIn || true
pkill -f stubs/licence_server.py || true
pkill -f "pyftpdlib -i 127.0.0.1 -p 21 " || true
rm -rf "$RUN/data" "$RUN/ftp"
mkdir -p "$RUN/data" "$RUN/ftp"
cp stubs/sample/Elmenex.txt stubs/sample/Verimreg.ini "$RUN/"

dotnet build stubs/SqlServer -c Release -o "$RUN/sqlserver" -v q -nologo
nohup "$RUN/sqlserver/SqlServerStandIn" --data "$RUN/data" --port 1433 --user sa --password Yedek.2026 \
  stubs/sample/databases.sql src/Schema.sql stubs/sample/data.sql > "$RUN/sqlserver.log" 2>&1 &
nohup python3 stubs/licence_server.py 80 > "$RUN/licence.log" 2>&1 &
nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -d "$RUN/ftp" -u "$FTP_USER" -P "$FTP_PASSWORD" > "$RUN/ftp.log" 2>&1 &
sleep 3
cat "$RUN/sqlserver.log" "$RUN/licence.log"
echo "FTP server folder: $RUN/ftp"
