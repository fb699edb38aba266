namespace Pythermo.ParallelFetcher.Tests;

public class ReaderTests {
	private const string Ms1 = "FTMS + p NSI Full ms [100.00-1000.00]";
	private const string Ms2 = "ITMS + c NSI Full ms2 400.20@cid35.00 [100.00-800.00]";

	/// <summary>Writes a stand-in RAW file, one tab-separated scan per line.</summary>
	private static string Raw(params string[] scans) {
		var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.raw");
		File.WriteAllLines(path, scans.Select(s => s.Replace('|', '\t')));
		return path;
	}

	/// <summary>
	/// The Ms1 filter contains the word "ms" but the Ms2 filter has "ms2" instead, so a "ms" filter
	/// matches only scans 1 and 3.
	/// </summary>
	private static readonly string Sample = Raw(
		$"0.5|p|{Ms1}|400.1:20 400.2:150 500.3:80|400.2:170:2 500.3:80:1",
		$"1.0|c|{Ms2}|150.1:25 262.6:90",
		$"1.5|p|{Ms1}|400.2:90 500.3:120");

	/// <summary>
	/// Each intensity is a different power of ten, so every window sum shows exactly which masses
	/// it included.
	/// </summary>
	private static readonly string Windows = Raw($"2.0|p|{Ms1}|400.0:1 400.1:10 400.2:100 400.3:1000 500.0:10000");

	[Fact]
	public void FetchScansReturnsSortedScansWithRawOrCentroidData() {
		using var reader = new ParallelScanReader(Sample);
		var raw = reader.FetchScans(new[] { 3, 1, 2 });
		Assert.Equal(new[] { 1, 2, 3 }, raw.Select(s => s.ScanNumber));
		Assert.Equal(new[] { 0.5, 1.0, 1.5 }, raw.Select(s => s.RetentionTime));
		// TIC is the sum of each scan's intensities: 20+150+80=250, 25+90=115 and 90+120=210.
		Assert.Equal(new[] { 250.0, 115, 210 }, raw.Select(s => s.TotalIonCurrent));
		Assert.Equal((400.2, 150), (raw[0].BasePeakMass, raw[0].BasePeakIntensity));
		Assert.Equal(new[] { 400.1, 400.2, 500.3 }, raw[0].Masses);
		Assert.Equal(new[] { 20.0, 150, 80 }, raw[0].Intensities);
		Assert.Equal(new double[3], raw[0].Charges);

		// Scan 1 is a profile scan with a fifth field, so centroid data comes from that field's
		// mz:intensity:charge peaks.
		var centroid = reader.FetchScans(new[] { 1 }, centroid: true)[0];
		Assert.Equal(new[] { 400.2, 500.3 }, centroid.Masses);
		Assert.Equal(new[] { 170.0, 80 }, centroid.Intensities);
		Assert.Equal(new[] { 2.0, 1 }, centroid.Charges);
	}

	[Fact]
	public void FetchXICsReturnsOneTracePerQueryInInputOrder() {
		using var reader = new ParallelXICReader(Sample);
		var xics = reader.FetchXICs(new[] { 500.3, 400.2 }, new[] { 10.0, 10 }, new[] { "ms", "ms2" }, new[] { 1, 1 }, new[] { 0, 0 });
		Assert.Equal(new[] { 0, 1 }, xics.Select(x => x.QueryIndex));
		Assert.Equal(new[] { 0.5, 1.5 }, xics[0].RetentionTimes);
		Assert.Equal(new[] { 80.0, 120 }, xics[0].Intensities);
		Assert.Equal(new[] { 1.0 }, xics[1].RetentionTimes);
		// Scan 2 has no peak within 10 ppm of 400.2, so its point is still returned, with
		// intensity 0.
		Assert.Equal(new[] { 0.0 }, xics[1].Intensities);
	}

	[Fact]
	public void OpeningRejectsBadArgumentsAndMissingFiles() {
		var opens = new Func<string, int, IDisposable>[] { (p, d) => new ParallelScanReader(p, d), (p, d) => new ParallelXICReader(p, d) };
		foreach (var open in opens) {
			Assert.Throws<ArgumentNullException>(() => open("", 1));
			Assert.Throws<ArgumentException>(() => open(Sample, 0));
			// Assert.Throws requires the exact type Exception, not a subclass.
			var missing = Assert.Throws<Exception>(() => open(Sample + ".missing", 1));
			Assert.StartsWith("Failed to open RAW file", missing.Message);
		}
	}

	[Fact]
	public void FetchScansGivesEmptyScansForFailuresAndEmptyRequests() {
		using var reader = new ParallelScanReader(Sample);
		Assert.Empty(reader.FetchScans(null!));
		Assert.Empty(reader.FetchScans(Array.Empty<int>()));

		var scans = reader.FetchScans(new[] { 9, 2, 1 }, centroid: false);
		Assert.Equal(new[] { 1, 2, 9 }, scans.Select(s => s.ScanNumber));
		Assert.Equal(3, scans[0].Masses.Length);
		Assert.Equal(new[] { 150.1, 262.6 }, scans[1].Masses);
		// Scan 9 lies outside 1..3, yet it still comes back, sorted last and empty.
		Assert.True(scans[2].Masses.Length == 0 && scans[2].RetentionTime == 0);
	}

	[Fact]
	public void FetchXICsChecksItsArrays() {
		using var reader = new ParallelXICReader(Sample);
		Assert.Empty(reader.FetchXICs(Array.Empty<double>(), null!, null!, null!, null!));
		Assert.Throws<ArgumentException>(() => reader.FetchXICs(new[] { 400.2 }, new[] { 10.0, 10 }, new[] { "ms" }, new[] { 1 }, new[] { 0 }));
	}

	[Fact]
	public void EachToleranceAndTraceTypeKeepsItsOwnWindow() {
		using var reader = new ParallelXICReader(Windows, 1);
		// ppm, mmu and amu mass ranges; base peak without and with a window; TIC.
		var xics = reader.FetchXICs(
			new[] { 400.2, 400.2, 400.2, 400.2, 400.2, 400.2 },
			new[] { 100.0, 150, 0.25, 0, 0.15, 0 },
			new[] { "ms", "ms", "ms", "ms", "ms", "ms" },
			new[] { 1, 0, 2, 2, 2, 2 },
			new[] { 0, 0, 0, 2, 2, 1 });
		// ppm 100 gives ±0.04 (only 400.2), mmu 150 gives ±0.15 (10+100+1000), amu 0.25 also takes
		// 400.0 (1111), the base peak within ±0.15 is 1000, and TIC totals all masses to 11111.
		Assert.Equal(new[] { 100.0, 1110, 1111, 10000, 1000, 11111 }, xics.Select(x => Assert.Single(x.Intensities)));
	}

	[Fact]
	public void AnUnsupportedTraceTypeEmptiesOnlyItsBatch() {
		using var reader = new ParallelXICReader(Windows, 1);
		// Trace type 3 is not in TraceType. The test expects queries 0 and 1, which share 0 amu,
		// to come back empty, while query 2 at 0.25 amu keeps its 1111.
		var xics = reader.FetchXICs(new[] { 400.2, 400.2, 400.2 }, new[] { 0, 0, 0.25 }, new[] { "ms", "ms", "ms" }, new[] { 2, 2, 2 }, new[] { 3, 1, 0 });
		Assert.Equal(new[] { 0, 1, 2 }, xics.Select(x => x.QueryIndex));
		Assert.All(xics[..2], x => Assert.Empty(x.RetentionTimes));
		Assert.Equal(new[] { 1111.0 }, xics[2].Intensities);
	}
}
