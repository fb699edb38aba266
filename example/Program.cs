using Pythermo.ParallelFetcher;

// Usage: dotnet run --project example -- example/sample.raw
var path = args.Length > 0 ? args[0] : "example/sample.raw";

using (var scans = new ParallelScanReader(path)) {
	foreach (var centroid in new bool?[] { null, true }) {
		Console.WriteLine(centroid == true ? "Centroid scans:" : "Raw scans:");
		foreach (var s in scans.FetchScans(new[] { 4, 2, 1, 3 }, centroid))
			Console.WriteLine($"  scan {s.ScanNumber} RT {s.RetentionTime} TIC {s.TotalIonCurrent} base peak {s.BasePeakMass}/{s.BasePeakIntensity}: "
				+ string.Join(" ", s.Masses.Select((m, i) => $"{m}:{s.Intensities[i]}:{s.Charges[i]}")));
	}
}

using (var xics = new ParallelXICReader(path)) {
	// 400.2 m/z at 10 ppm over MS1 scans, the base peak of MS1 scans, and the TIC of all scans.
	var traces = xics.FetchXICs(new[] { 400.2, 0, 0 }, new[] { 10.0, 0, 0 }, new[] { "ms", "ms", "" }, new[] { 1, 0, 0 }, new[] { 0, 2, 1 });
	foreach (var x in traces)
		Console.WriteLine($"XIC {x.QueryIndex}: " + string.Join(" ", x.RetentionTimes.Select((t, i) => $"{t}:{x.Intensities[i]}")));
}
