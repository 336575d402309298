#!/bin/bash
# Builds P7M Viewer, makes a .p7m with openssl and checks what the program writes for each job.
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
out=src/bin/Release/net48
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
pass=0; fail=0
check() { if grep -qF -- "$2" "$3"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1: '$2' not in $3"; fi; }
run() { rm -f "$out"/Document_*.html "$out"/*SignatureInfo*.txt
  echo "$1" | PATH="$PWD/stubs:$PATH" MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out mono "$out/P7MViewer.exe" > "$tmp/stdout"; }
b64() { openssl base64 | sed 's/$/\r/'; }
sign() { openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -subj "/CN=$1" \
    -keyout "$tmp/$1.key" -out "$tmp/$1.pem" 2>/dev/null
  echo doc | openssl cms -sign -signer "$tmp/$1.pem" -inkey "$tmp/$1.key" -outform DER | b64; }
part() { printf '\r\n------=_NextBoundry\r\n%s\r\n\r\n' "$1"; cat; }

# 1. Decode a .p7m
{ printf 'MIME-Version: 1.0\r\n'
  printf '<p>Payment order 42</p>' | b64 | { printf '\r\n------=_NextBoundry\r\n'; cat; }
  printf '<signer><name>Ann Lee</name></signer>\0' | b64 | part 'Content-Type: text/xml'
  printf '<signer><name>Bob &amp; Co</name></signer>' | b64 | part 'Content-Type: text/xml'
  sign Client | part 'Content-Type: application/pkcs7-signature; name=smime.p7s'
  { sign BankOne; printf _; sign BankTwo; } | part 'Content-Type: application/pkcs7-signature; name=bank.p7s'
  printf '\r\n------=_NextBoundry--\r\n'; } > "$tmp/in.p7m"
run "$tmp/in.p7m"
for s in 'Подписали: ' 'Ann Lee, ' 'Bob &amp; Co, ' '<p>Payment order 42</p>'; do check decode "$s" "$out/Document_0.html"; done
check decode 'Subject: CN=Client' "$out/ClientSignatureInfo.txt"
check decode 'Subject: CN=BankOne' "$out/BankSignatureInfo_0.txt"
check decode 'Subject: CN=BankTwo' "$out/BankSignatureInfo_1.txt"
check decode 'Успешно създадени файлове.' "$tmp/stdout"
grep -q 'DebugBreak is ON' "$tmp/stdout" && { fail=$((fail+1)); echo 'FAIL: decode: DebugBreak 0 did not skip'; }

# 2. Wrong path
run "$tmp/missing.p7m"
check missing 'Неуспешно създаване на файлове.' "$tmp/stdout"
check missing 'Exception: Няма такъв файл или пътят е грешен.' "$tmp/stdout"

# 3. DebugBreak setting
cp "$out/P7MViewer.exe.config" "$tmp/config"
sed -i 's/"DebugBreak" value="0"/"DebugBreak" value="1"/' "$out/P7MViewer.exe.config"
run "$tmp/missing.p7m"
cp "$tmp/config" "$out/P7MViewer.exe.config"
check debugbreak 'DebugBreak is ON - waiting to be attached...' "$tmp/stdout"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
