#!/usr/bin/env bash
# Makes a self-signed certificate for localhost for the print-service stand-in (stubs/localhost.crt
# and .key, git-ignored) when there is none, and makes Mono trust it, since PDFPrintCSCL accepts
# only a server certificate without SSL policy errors.
set -euo pipefail
cd "$(dirname "$0")"
if [[ ! -f localhost.crt || ! -f localhost.key ]]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
		-addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout localhost.key -out localhost.crt
fi
cp localhost.crt /usr/local/share/ca-certificates/pdfprintcscl-localhost.crt
update-ca-certificates
cert-sync /etc/ssl/certs/ca-certificates.crt
