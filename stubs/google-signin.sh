#!/bin/sh
# Stands in for Google's sign-in page: writes, for ACCOUNT, the stored token that the real
# Google.Apis FileDataStore reads (FOLDER/Google.Apis.Auth.OAuth2.Responses.TokenResponse-ACCOUNT),
# so GoogleWebAuthorizationBroker.AuthorizeAsync returns the credential without a browser or network.
# Usage: google-signin.sh ACCOUNT FOLDER
set -e
export LC_ALL=C
account="$1"
dir="$2"
[ -n "$account" ] && [ -n "$dir" ] || { echo "usage: $0 ACCOUNT FOLDER" >&2; exit 1; }
mkdir -p "$dir"

cat > "$dir/Google.Apis.Auth.OAuth2.Responses.TokenResponse-$account" <<JSON
{"access_token":"stub-access-token","token_type":"Bearer","expires_in":3600,"refresh_token":"stub-refresh-token","scope":"https://www.googleapis.com/auth/calendar","Issued":"$(date +%Y-%m-%dT%H:%M:%S%:z)","IssuedUtc":"$(date -u +%Y-%m-%dT%H:%M:%SZ)"}
JSON
