/*
 * Sends event texts to a Discord webhook and writes status.json for a dashboard. Announce runs
 * only on the server and checks the configured URL and event kinds. It then allows ten texts per
 * minute, caps the queue at twenty, and starts a pool thread when no loop is running. Work takes
 * texts off Pending one at a time and clears _working when the queue is empty, and every change to
 * the queues and the flag happens under the Gate lock. WriteStatus does not use the webhook path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GardeRio
{
    // Announcements to a Discord webhook and the status.json a server dashboard reads. The webhook is only used when the
    // server owner has set its URL and picked the kinds of events to announce. Sending happens off the game's thread.
    internal static class Outside
    {
        /// <summary>
        /// Only URLs that start with one of these, ignoring case, are posted to; any other URL in
        /// the config sends nothing.
        /// </summary>
        private static readonly string[] WebhookPrefixes = new string[]
        {
            "https://discord.com/api/webhooks/",
            "https://discordapp.com/api/webhooks/",
            "https://canary.discord.com/api/webhooks/",
            "https://ptb.discord.com/api/webhooks/"
        };
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Times of texts accepted in the last minute, oldest first.
        /// </summary>
        private static readonly Queue<DateTime> Recent = new Queue<DateTime>();
        private static readonly object Gate = new object();
        /// <summary>
        /// True while a Work loop owns the queue. It is read and changed only under Gate, so at
        /// most one loop runs.
        /// </summary>
        private static bool _working;
        private static DateTime _nextComplaint = DateTime.MinValue;
        private const int PerMinute = 10;

        private static bool IsWebhook(string url)
        {
            return Array.Exists(WebhookPrefixes, prefix => url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Wanted(string kind)
        {
            // Kinds are lowered and split on comma, semicolon or space, so kind must arrive in
            // lower case. 'Join, Boss' gives join, an empty item and boss, and the empty item
            // matches no kind.
            string[] wanted = (Plugin.CfgDiscordEvents.Value ?? "").ToLowerInvariant().Split(',', ';', ' ');
            return Array.Exists(wanted, item => item == kind);
        }

        internal static void Announce(string kind, string text)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrWhiteSpace(text))
                    return;
                string url = (Plugin.CfgDiscordUrl.Value ?? "").Trim();
                if (url.Length == 0 || !IsWebhook(url) || !Wanted(kind))
                    return;
                lock (Gate)
                {
                    DateTime now = DateTime.UtcNow;
                    // Entries older than 60 seconds leave the window; with ten accepted in the
                    // last minute an eleventh is dropped, not delayed.
                    while (Recent.Count > 0 && (now - Recent.Peek()).TotalSeconds > 60)
                        Recent.Dequeue();
                    if (Recent.Count >= PerMinute)
                        return;
                    // Counted before the queue-size check, so a text that the full queue refuses
                    // still uses up a slot of the minute.
                    Recent.Enqueue(now);
                    // A slow webhook must not let the queue grow without end.
                    if (Pending.Count >= 20)
                        return;
                    // Longer texts are cut to their first 500 characters.
                    Pending.Enqueue(text.Length > 500 ? text.Substring(0, 500) : text);
                    // A loop that is already running will send this text; otherwise this call
                    // starts the loop.
                    if (_working)
                        return;
                    _working = true;
                }
                // The loop keeps the URL read here, so texts queued while it runs go to that URL.
                ThreadPool.QueueUserWorkItem(_ => Work(url));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not queue a Discord announcement: " + ex.Message);
            }
        }

        // Markup characters a player typed are dropped and links are broken up, so the text is sent as plain text. The
        // allowed mentions in the request body switch every ping off as well.
        internal static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            StringBuilder result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // These characters are removed, not escaped; '**@everyone**' becomes 'everyone'.
                if (c == '[' || c == ']' || c == '(' || c == ')' || c == '`' || c == '*' || c == '_' || c == '~'
                    || c == '|' || c == '>' || c == '<' || c == '@' || c == '#' || c == '\\')
                    continue;
                result.Append(c);
            }
            return result.ToString().Replace("://", " ").Replace("www.", "www ").Trim();
        }

        private static void Work(string url)
        {
            for (;;)
            {
                string text;
                // Only the dequeue holds the lock, so the send itself does not block Announce.
                lock (Gate)
                {
                    // _working is cleared in the same lock as the empty check, so a text queued
                    // just afterwards finds it false and starts a new loop.
                    if (Pending.Count == 0)
                    {
                        _working = false;
                        return;
                    }
                    text = Pending.Dequeue();
                }
                try
                {
                    Send(url, text);
                }
                catch (Exception ex)
                {
                    // Failures are logged at most once every five minutes, and the failed text is
                    // not retried.
                    if (DateTime.UtcNow >= _nextComplaint)
                    {
                        _nextComplaint = DateTime.UtcNow.AddMinutes(5);
                        Plugin.Log.LogWarning("A Discord announcement could not be sent: " + ex.Message);
                    }
                }
                // One message at a time, spaced out so a burst does not flood the webhook.
                Thread.Sleep(1200);
            }
        }

        private static void Send(string url, string text)
        {
            // The JSON is built by hand: quote and backslash get a backslash, a newline becomes
            // \n, and other control characters become spaces.
            StringBuilder body = new StringBuilder("{\"content\":\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\')
                    body.Append('\\').Append(c);
                else if (c == '\n')
                    body.Append("\\n");
                else if (c < 32)
                    body.Append(' ');
                else
                    body.Append(c);
            }
            body.Append("\",\"allowed_mentions\":{\"parse\":[]}}");
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = "GardeRio";
            // 8000 ms; a webhook slower than that makes the send throw, and the loop moves on to
            // the next text.
            request.Timeout = 8000;
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            // The response is disposed without reading its body. An error status makes GetResponse
            // throw a WebException, which ends up in Work's catch.
            using (request.GetResponse())
            {
            }
        }

        internal static void WriteStatus(string json)
        {
            try
            {
                // Kept in a GardeRio folder under the BepInEx config path, which is created if
                // missing.
                string folder = Path.Combine(BepInEx.Paths.ConfigPath, "GardeRio");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "status.json");
                string temporary = file + ".tmp";
                // Written without a byte-order mark.
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                // The file is written aside first and then moved into place, so it is never read half written.
                if (File.Exists(file))
                    File.Delete(file);
                File.Move(temporary, file);
            }
            catch (Exception ex)
            {
                Throttle.Warn("status file", ex);
            }
        }
    }
}
