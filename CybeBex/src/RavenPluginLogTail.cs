/*
 * Returns the last tail lines of a log file, reading it all the way through while a queue keeps
 * only the most recent lines, each ending in a newline.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CybeBex;

internal static class RavenPluginLogTail
{
	internal static string ReadLastLogLines(string logPath, int tail)
	{
		if (tail < 1 || tail > 1000)
		{
			throw new ArgumentOutOfRangeException(nameof(tail));
		}

		var queue = new Queue<string>();
		// The sharing flags let the read succeed while another process still has the log open for
		// writing or deleting.
		using (var file = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		using (var reader = new StreamReader(file))
		{
			string? line;
			while ((line = reader.ReadLine()) is not null)
			{
				if (queue.Count == tail)
				{
					queue.Dequeue();
				}
				queue.Enqueue(line);
			}
			// An empty file yields an empty string rather than a lone newline.
			return queue.Count == 0 ? "" : string.Join("\n", queue) + "\n";
		}
	}
}
