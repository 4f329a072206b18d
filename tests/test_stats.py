"""stats.py run as ReadStats runs it, over transcripts written into a temporary OPENCLAW_STATE_DIR."""
import datetime
import json
import os
import subprocess
import sys
import tempfile
import unittest

SCRIPT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "stats.py")


def message(day, provider, model, usage):
    """An assistant message at local noon of the given day."""
    noon = datetime.datetime.combine(day, datetime.time(12, 0))
    return {"type": "message", "timestamp": "ignored", "message": {
        "role": "assistant", "provider": provider, "model": model,
        "timestamp": int(noon.timestamp() * 1000), "usage": usage}}


def usage(total, cost):
    return {"input": total - 40, "output": 20, "cacheRead": 15, "cacheWrite": 5, "totalTokens": total, "cost": {"total": cost}}


class StatsTests(unittest.TestCase):
    def setUp(self):
        self.state = tempfile.TemporaryDirectory()
        self.today = datetime.date.today()
        days = [self.today - datetime.timedelta(days=n) for n in (1, 8, 40)]
        self.write("main", "s1", [
            message(self.today, "openai", "gpt-a", usage(1000, 0.5)),
            message(days[0], "anthropic", "claude-b", usage(200, 0.25)),
            {"type": "session", "id": "s1"},
            {"type": "message", "message": {"role": "user", "timestamp": 1, "usage": usage(9999, 9)}},
        ], "not json at all\n")
        self.write("helper", "s2", [
            message(days[1], "anthropic", "claude-b", {"input": 30, "output": 7}),
            message(days[2], "openai", "gpt-a", usage(50, 0.125)),
        ])

    def tearDown(self):
        self.state.cleanup()

    def write(self, agent, session, entries, extra=""):
        folder = os.path.join(self.state.name, "agents", agent, "sessions")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, session + ".jsonl"), "w", encoding="utf-8") as transcript:
            transcript.write("".join(json.dumps(entry) + "\n" for entry in entries) + extra)

    def run_stats(self, week, state=None):
        env = dict(os.environ, OPENCLAW_STATE_DIR=state or self.state.name)
        out = subprocess.run([sys.executable, SCRIPT, "--week=" + week], env=env, capture_output=True, text=True, check=True).stdout
        return json.loads(out)

    def test_periods_buckets_models_and_providers(self):
        stats = self.run_stats("rolling")
        yesterday_in_month = self.today.day > 1
        eight_days_in_month = self.today.day > 8

        self.assertTrue(stats["ok"])
        self.assertEqual(stats["today"], {"tokens": 1000, "cost": 0.5, "input": 960, "output": 20, "cache_read": 15, "cache_write": 5, "msgs": 1})
        self.assertEqual(stats["week"]["tokens"], 1200)
        self.assertEqual(stats["week"]["msgs"], 2)
        self.assertEqual(stats["month"]["tokens"], 1000 + 200 * yesterday_in_month + 37 * eight_days_in_month)
        # A line that is not JSON and a user message are skipped; missing parts count 0, and
        # tokens fall back to the sum of the four parts.
        self.assertEqual(stats["total"]["tokens"], 1000 + 200 + 37 + 50)
        self.assertEqual(stats["total"]["cost"], 0.875)
        self.assertEqual(stats["total"]["msgs"], 4)

        self.assertEqual(len(stats["buckets"]), 24)
        noon = datetime.datetime.combine(self.today, datetime.time(12, 0))
        self.assertEqual(stats["buckets"][12]["t"], int(noon.timestamp()))
        self.assertEqual(stats["buckets"][12]["tokens"], 1000)
        self.assertEqual(sum(b["tokens"] for b in stats["buckets"]), 1000)
        self.assertEqual(len(stats["buckets_week"]), 7)
        self.assertEqual([b["tokens"] for b in stats["buckets_week"][-2:]], [200, 1000])
        self.assertEqual(len(stats["buckets_month"]), self.today.day)
        self.assertEqual(stats["buckets_month"][-1]["tokens"], 1000)
        self.assertEqual([b["t"] for b in stats["buckets_month"]], sorted(b["t"] for b in stats["buckets_month"]))

        self.assertEqual(stats["models"][0], {"model": "gpt-a", "tokens": 1000, "cost": 0.5, "input": 960, "output": 20})
        providers = {p["provider"]: p for p in stats["providers"]}
        self.assertEqual(sorted(providers), ["anthropic", "openai"])
        self.assertEqual(providers["anthropic"]["today"]["tokens"], 0)
        self.assertEqual(providers["anthropic"]["week"]["tokens"], 200)
        self.assertEqual(providers["openai"]["today"]["tokens"], 1000)

    def test_monday_week_starts_on_monday(self):
        stats = self.run_stats("monday")
        weekday = self.today.weekday()

        self.assertEqual(len(stats["buckets_week"]), weekday + 1)
        monday = datetime.datetime.combine(self.today - datetime.timedelta(days=weekday), datetime.time())
        self.assertEqual(stats["buckets_week"][0]["t"], int(monday.timestamp()))
        self.assertEqual(stats["week"]["tokens"], 1000 + (200 if weekday > 0 else 0))

    def test_missing_state_folder_is_unavailable(self):
        stats = self.run_stats("rolling", state=os.path.join(self.state.name, "absent"))

        self.assertFalse(stats["ok"])
        for period in ("today", "week", "month", "total"):
            self.assertEqual(stats[period]["tokens"], 0)
        self.assertEqual(len(stats["buckets"]), 24)
        self.assertEqual(stats["models"], [])
        self.assertEqual(stats["providers"], [])


if __name__ == "__main__":
    unittest.main()
