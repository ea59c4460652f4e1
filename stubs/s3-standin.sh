#!/usr/bin/env bash
# Stand-in for the S3 store that MinioCdnBrowserService talks to: moto's S3 server on loopback,
# with the bucket the code expects. Not the real store; enough for the assets pages to work.
#   S3_PORT (9000), MINIO_BUCKET (downloads), MINIO_ACCESS_KEY / MINIO_SECRET_KEY (testing)
set -euo pipefail
PORT=${S3_PORT:-9000}; BUCKET=${MINIO_BUCKET:-downloads}; LOG=${S3_LOG:-/tmp/s3-standin.log}
if ! curl -s -o /dev/null "http://127.0.0.1:$PORT/"; then
  (python3 -m moto.server -H 127.0.0.1 -p "$PORT" >"$LOG" 2>&1 &)
  for _ in $(seq 1 80); do curl -s -o /dev/null "http://127.0.0.1:$PORT/" && break; sleep 0.25; done
fi
# Create the bucket (moto answers an existing bucket with an error, which is fine).
curl -s -o /dev/null -X PUT "http://127.0.0.1:$PORT/$BUCKET" || true
echo "S3 stand-in on http://127.0.0.1:$PORT, bucket $BUCKET"
