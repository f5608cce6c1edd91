// Stand-in for SubtitlesParser (SRT parsing): SubtitleItem and SrtParser.ParseStream, parsing SRT for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SubtitlesParser.Classes
{
	public class SubtitleItem
	{
		public int StartTime { get; set; }
		public int EndTime { get; set; }
		public List<string> Lines { get; set; } = new List<string>();
	}
}

namespace SubtitlesParser.Classes.Parsers
{
	using SubtitlesParser.Classes;

	public class SrtParser
	{
		private static readonly Regex Timecode = new Regex(@"(\d+):(\d+):(\d+)[,.](\d+)\s*-->\s*(\d+):(\d+):(\d+)[,.](\d+)");

		public List<SubtitleItem> ParseStream(Stream srtStream, Encoding encoding)
		{
			if (!srtStream.CanRead || !srtStream.CanSeek)
				throw new ArgumentException("Stream must be seekable and readable in a subtitles parser.");
			srtStream.Position = 0;
			var items = new List<SubtitleItem>();
			SubtitleItem item = null;
			var reader = new StreamReader(srtStream, encoding, true);
			for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
			{
				line = line.Trim();
				Match m = Timecode.Match(line);
				if (m.Success)
				{
					item = new SubtitleItem { StartTime = Ms(m, 1), EndTime = Ms(m, 5) };
					items.Add(item);
				}
				else if (line.Length == 0)
					item = null;
				else if (item != null)
					item.Lines.Add(line);
			}
			items.RemoveAll(i => i.Lines.Count == 0);
			if (items.Count == 0)
				throw new FormatException("Stream is not in a valid Srt format");
			return items;
		}

		private static int Ms(Match m, int g) =>
			((int.Parse(m.Groups[g].Value) * 60 + int.Parse(m.Groups[g + 1].Value)) * 60 + int.Parse(m.Groups[g + 2].Value)) * 1000 + int.Parse(m.Groups[g + 3].Value.PadRight(3, '0').Substring(0, 3));
	}
}
