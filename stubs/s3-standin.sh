#!/usr/bin/env bash
# Stand-in for the S3 store that MinioCdnBrowserService talks to: moto's S3 server on loopback,
# with the bucket the code expects. Not the real store; enough for the assets pages to work.
#   S3_PORT (9000), MINIO_BUCKET (downloads), S3_LOG, S3_PID_FILE (the pid of the moto it starts)
# moto accepts any credentials (start.sh passes testing/testing).
set -euo pipefail
PORT=${S3_PORT:-9000}; BUCKET=${MINIO_BUCKET:-downloads}; LOG=${S3_LOG:-/tmp/s3-standin.log}
PID_FILE=${S3_PID_FILE:-/tmp/s3-standin-$PORT.pid}
if ! curl -s -o /dev/null "http://127.0.0.1:$PORT/"; then
  (python3 -m moto.server -H 127.0.0.1 -p "$PORT" >"$LOG" 2>&1 & echo $! >"$PID_FILE")
  for _ in $(seq 1 80); do curl -s -o /dev/null "http://127.0.0.1:$PORT/" && break; sleep 0.25; done
fi
# Create the bucket (moto answers an existing bucket with an error, which is fine).
curl -s -o /dev/null -X PUT "http://127.0.0.1:$PORT/$BUCKET" || true
# Anonymous GETs of objects (the CDN base URL's /downloads/{key}) need a public-read policy; moto answers 403 without.
curl -s -o /dev/null -X PUT "http://127.0.0.1:$PORT/$BUCKET?policy" -H "Content-Type: application/json" \
  -d "{\"Version\":\"2012-10-17\",\"Statement\":[{\"Effect\":\"Allow\",\"Principal\":\"*\",\"Action\":\"s3:GetObject\",\"Resource\":\"arn:aws:s3:::$BUCKET/*\"}]}"
echo "S3 stand-in on http://127.0.0.1:$PORT, bucket $BUCKET"
