#!/usr/bin/env bash
# Starts the licence-server stand-in, the PayPal stand-in and the host example with the plugin, all on 127.0.0.1.
# Ctrl+C stops all three.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MelveVo.Plugin.Payments.PayPalExpressCheckout.slnx
export LICENCE_SERVER_URL=http://127.0.0.1:5082
export PAYPAL_API_URL=http://127.0.0.1:5081
export PAYPAL_SDK_URL=http://127.0.0.1:5081/sdk/js
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project stubs/Licence.Server -- --urls "$LICENCE_SERVER_URL" &
dotnet run --no-build --project stubs/PayPal.Server -- --urls "$PAYPAL_API_URL" &
dotnet run --no-build --project stubs/Nop.Web -- --urls http://127.0.0.1:5080
