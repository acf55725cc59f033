#!/usr/bin/env bash
# Sets up the stand-ins the program runs against here (run as root; safe to run again):
# - for the Windows sign-in, a throwaway Kerberos realm on this machine, with a ticket for this user;
# - server1 and server2 pointed at this machine in /etc/hosts;
# - for SQL Server, SqlServerStandIn.cs, started in the background on 127.0.0.1:1433.
set -e
cd "$(dirname "$0")"
realm=PUBS.LOCAL
user=$(id -un)
if ! command -v krb5kdc kadmin.local kinit > /dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user > /dev/null
fi
printf '[libdefaults]\n default_realm = %s\n rdns = false\n dns_canonicalize_hostname = false\n[realms]\n %s = {\n  kdc = 127.0.0.1\n }\n' $realm $realm > /etc/krb5.conf
[ -e /var/lib/krb5kdc/principal ] || kdb5_util create -s -r $realm -P "$(head -c 24 /dev/urandom | base64)" > /dev/null
for name in "$user" MSSQLSvc/localhost MSSQLSvc/server1 MSSQLSvc/server2; do
    kadmin.local -q "getprinc $name" 2> /dev/null | grep -q '^Principal:' || kadmin.local -q "addprinc -randkey $name" > /dev/null 2>&1
done
(exec 3<> /dev/tcp/127.0.0.1/88) 2> /dev/null || krb5kdc
rm -f /etc/krb5kdc/user.keytab
kadmin.local -q "ktadd -norandkey -k /etc/krb5kdc/user.keytab $user" > /dev/null
for i in $(seq 20); do
    kinit -k -t /etc/krb5kdc/user.keytab "$user" 2> /dev/null && break
    sleep 0.5
done
klist -s
for host in server1 server2; do
    grep -qw "$host" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if ! (exec 3<> /dev/tcp/127.0.0.1/1433) 2> /dev/null; then
    dotnet build -c Release -o bin/standin > /dev/null
    nohup dotnet bin/standin/SqlServerStandIn.dll ../src/pubs.sql > /tmp/sql-standin.log 2>&1 &
    for i in $(seq 60); do
        (exec 3<> /dev/tcp/127.0.0.1/1433) 2> /dev/null && exit 0
        sleep 0.5
    done
    echo "the stand-in server did not start: see /tmp/sql-standin.log" >&2
    exit 1
fi
