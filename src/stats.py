#!/usr/bin/env python3
"""OpenClaw local usage for the widget (ParseStats in GlassWindow.LayoutData.cs reads what this prints).

Reads the assistant messages in OpenClaw's session transcripts, <state>/agents/<agent>/sessions/
<session>.jsonl, where <state> is $OPENCLAW_STATE_DIR or ~/.openclaw, and prints one JSON object:
today, week, month and total usage, hourly buckets for today, daily buckets for the week and the
month, the month's models and each provider's usage, all in local time.

Usage: stats.py --week=rolling|monday
"""
import datetime
import glob
import json
import os
import sys
import time

PARTS = ("tokens", "cost", "input", "output", "cache_read", "cache_write", "msgs")


def empty():
    usage = dict.fromkeys(PARTS, 0)
    usage["cost"] = 0.0
    return usage


def bucket(start):
    row = empty()
    row["t"] = int(start.timestamp())
    return row


def add(usage, row):
    for part in PARTS:
        usage[part] += row[part]


def num(value):
    # A missing or non-numeric field counts as 0.
    return value if isinstance(value, (int, float)) and not isinstance(value, bool) else 0


def when(entry, message):
    # The message's own time in milliseconds, else the line's ISO 8601 UTC time.
    millis = message.get("timestamp")
    if num(millis):
        return millis / 1000.0
    try:
        return datetime.datetime.fromisoformat(str(entry.get("timestamp")).replace("Z", "+00:00")).timestamp()
    except ValueError:
        return None


def read_messages(state):
    """Yields (unix seconds, provider, model, usage row) per assistant message; other lines,
    and lines that are not JSON, are skipped."""
    for path in sorted(glob.glob(os.path.join(state, "agents", "*", "sessions", "*.jsonl"))):
        try:
            with open(path, encoding="utf-8", errors="replace") as transcript:
                lines = transcript.readlines()
        except OSError:
            continue
        for line in lines:
            try:
                entry = json.loads(line)
            except ValueError:
                continue
            message = entry.get("message") if isinstance(entry, dict) and entry.get("type") == "message" else None
            if not isinstance(message, dict) or message.get("role") != "assistant":
                continue
            seconds = when(entry, message)
            if seconds is None:
                continue
            usage = message.get("usage") if isinstance(message.get("usage"), dict) else {}
            cost = usage.get("cost") if isinstance(usage.get("cost"), dict) else {}
            row = {"input": num(usage.get("input")), "output": num(usage.get("output")),
                   "cache_read": num(usage.get("cacheRead")), "cache_write": num(usage.get("cacheWrite")),
                   "cost": float(num(cost.get("total"))), "msgs": 1}
            row["tokens"] = num(usage.get("totalTokens")) or row["input"] + row["output"] + row["cache_read"] + row["cache_write"]
            yield seconds, str(message.get("provider") or "unknown"), str(message.get("model") or "unknown"), row


def collect(state, week_mode, now):
    today = now.replace(hour=0, minute=0, second=0, microsecond=0)
    # As BillingApi.PeriodStart counts it: from Monday, or today and the six days before.
    week_start = today - datetime.timedelta(days=today.weekday() if week_mode == "monday" else 6)
    month_start = today.replace(day=1)
    result = {
        "ok": os.path.isdir(state), "generated_at": int(time.time()),
        "today": empty(), "week": empty(), "month": empty(), "total": empty(),
        "buckets": [bucket(today + datetime.timedelta(hours=h)) for h in range(24)],
        "buckets_week": [bucket(week_start + datetime.timedelta(days=d)) for d in range((today - week_start).days + 1)],
        "buckets_month": [bucket(month_start + datetime.timedelta(days=d)) for d in range(today.day)],
        "models": [], "providers": [],
    }
    if not result["ok"]:
        return result
    models, providers = {}, {}
    for seconds, provider, model, row in read_messages(state):
        local = datetime.datetime.fromtimestamp(seconds)
        day = local.replace(hour=0, minute=0, second=0, microsecond=0)
        per = providers.setdefault(provider, {"provider": provider, "today": empty(), "week": empty(), "month": empty()})
        add(result["total"], row)
        if day == today:
            add(result["today"], row)
            add(per["today"], row)
            add(result["buckets"][local.hour], row)
        if week_start <= day <= today:
            add(result["week"], row)
            add(per["week"], row)
            add(result["buckets_week"][(day - week_start).days], row)
        if month_start <= day <= today:
            add(result["month"], row)
            add(per["month"], row)
            add(result["buckets_month"][day.day - 1], row)
            stat = models.setdefault(model, {"model": model, "tokens": 0, "cost": 0.0, "input": 0, "output": 0})
            for part in ("tokens", "cost", "input", "output"):
                stat[part] += row[part]
    result["models"] = sorted(models.values(), key=lambda stat: -stat["tokens"])
    result["providers"] = [providers[name] for name in sorted(providers)]
    return result


if __name__ == "__main__":
    week = "monday" if "--week=monday" in sys.argv[1:] else "rolling"
    state_dir = os.environ.get("OPENCLAW_STATE_DIR") or os.path.join(os.path.expanduser("~"), ".openclaw")
    print(json.dumps(collect(state_dir, week, datetime.datetime.now())))
