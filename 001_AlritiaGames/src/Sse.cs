/*
 * Reads a server-sent events stream line by line and passes each completed event to the callback.
 * Data lines are gathered into one payload, and the event name starts as "message" and goes back
 * to it after each dispatch.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Alritia.Games
{
    /// <summary>Server-sent events framing.</summary>
    internal static class Sse
    {
        /// <summary>Feed server-sent <c>(event, data)</c> pairs to onEvent as they arrive.</summary>
        public static async Task ReadAsync(Stream stream, Action<string, string> onEvent, CancellationToken cancel)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var evt = "message";
                var data = new StringBuilder();
                while (true)
                {
                    // Cancellation is checked only between lines, because the token is not passed
                    // to ReadLineAsync, so a read that is still waiting is not interrupted.
                    cancel.ThrowIfCancellationRequested();
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) break;               // connection closed by the server
                    if (line.Length == 0)                  // blank line: dispatch the event
                    {
                        // An event with no data lines is dropped, but its event name is still
                        // reset.
                        if (data.Length > 0) onEvent(evt, data.ToString());
                        evt = "message";
                        data.Clear();
                        continue;
                    }
                    if (line[0] == ':') continue;          // comment / keep-alive
                    var colon = line.IndexOf(':');
                    var field = colon < 0 ? line : line.Substring(0, colon);
                    // A line with no colon becomes a field with an empty value; "data:  hi" gives
                    // field "data" and value "hi", since all leading spaces are trimmed.
                    var value = colon < 0 ? "" : line.Substring(colon + 1).TrimStart(' ');
                    if (field == "event") evt = value;
                    else if (field == "data")
                    {
                        // Several data lines are joined with newlines, so "data: a" then "data: b"
                        // sends "a\nb".
                        if (data.Length > 0) data.Append('\n');
                        data.Append(value);
                    }
                }
                // Sends the last event if the stream closes without a final blank line.
                if (data.Length > 0) onEvent(evt, data.ToString());
            }
        }
    }
}
