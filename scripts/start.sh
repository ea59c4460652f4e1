#!/usr/bin/env bash
# Starts the server with MariaDB, Redis and the S3 stand-in on loopback, on a database it creates.
set -euo pipefail
cd "$(dirname "$0")/.."
export DB_HOST=${DB_HOST:-127.0.0.1} DB_PORT=${DB_PORT:-3306} DB_NAME=${DB_NAME:-gameserver}
export DB_USER=${DB_USER:-game} DB_PASSWORD=${DB_PASSWORD:-gamepass}
export REDIS_HOST=${REDIS_HOST:-127.0.0.1} REDIS_PORT=${REDIS_PORT:-6379}
export S3_PORT=${S3_PORT:-9000} MINIO_BUCKET=${MINIO_BUCKET:-downloads}
export MINIO_ENDPOINT=${MINIO_ENDPOINT:-127.0.0.1:$S3_PORT} MINIO_ACCESS_KEY=${MINIO_ACCESS_KEY:-testing}
export MINIO_SECRET_KEY=${MINIO_SECRET_KEY:-testing} MINIO_USE_SSL=${MINIO_USE_SSL:-false}
export CDN_BASE_URL=${CDN_BASE_URL:-http://127.0.0.1:$S3_PORT}
export ASPNETCORE_URLS=${ASPNETCORE_URLS:-http://127.0.0.1:5000} TCP_PORT=${TCP_PORT:-40000}
bash scripts/services.sh
bash stubs/s3-standin.sh
dotnet run --project src/Server/Server.csproj -c Release
