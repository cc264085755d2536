using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace TMAnalyzer.Importers.Hcp1.EventChainLah;

public static class LahParser
{
	/// <summary>The raw header names of a requirement list.</summary>
	public static string[] ReadHeader(string lahFile)
	{
		using var reader = OpenReader(lahFile);
		using var csv = new CsvReader(reader, Configuration());
		if (!csv.Read())
			throw new InvalidDataException($"{lahFile} is empty");

		csv.ReadHeader();
		return csv.HeaderRecord ?? [];
	}

	/// <param name="columns">
	/// the list's layout; `null` to detect it from the header row
	/// </param>
	public static List<LahRecord> Parse(string lahFile, LahColumns? columns = null)
	{
		// Without a layout the file is read twice: once for the header, once for the records.
		var layout = columns ?? LahColumns.FromHeader(ReadHeader(lahFile));

		using var reader = OpenReader(lahFile);
		using var csv = new CsvReader(reader, Configuration());
		csv.Context.RegisterClassMap(new LahRecordMap(layout));
		return csv.GetRecords<LahRecord>()
			.Select(static record =>
			{
				// Names are trimmed so entries differing only in surrounding spaces group
				// together.
				record.ChainName = record.ChainName.Trim();
				record.SenderSwc = record.SenderSwc.Trim();
				record.SenderRnb = record.SenderRnb.Trim();
				record.ReceiverSwc = record.ReceiverSwc.Trim();
				record.ReceiverRnb = record.ReceiverRnb.Trim();
				return record;
			})
			.ToList();
	}

	/// <summary>
	/// The last requirement list of a platform found in a folder, searched
	/// recursively: `null` when there is none.
	/// </summary>
	public static string? FindInFolder(string folder, string platform)
	{
		if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
			return null;

		var suffix = $"{platform.ToUpperInvariant()}.csv";
		string? latest = null;
		// Case-insensitive match on the upper-cased platform suffix, e.g. platform "x1" matches
		// "list_X1.csv".
		foreach (var file in Directory.EnumerateFiles(folder, $"*{suffix}", new EnumerationOptions
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			MatchCasing = MatchCasing.CaseInsensitive
		}))
		{
			// Paths containing "Archiv" and Office lock files starting with "~$" are skipped; of
			// the rest the last one enumerated wins, which depends on enumeration order.
			if (!file.Contains("Archiv", StringComparison.Ordinal)
				&& !Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal))
				latest = file;
		}

		return latest;
	}

	/// <summary>
	/// true detects the encoding from a byte order mark.
	/// </summary>
	private static StreamReader OpenReader(string lahFile) => new(lahFile, true);

	// the layout comes from the header; the delimiter from the content
	private static CsvConfiguration Configuration() => new(CultureInfo.InvariantCulture)
	{
		DetectDelimiter = true,
		Escape = '"'
	};
}
