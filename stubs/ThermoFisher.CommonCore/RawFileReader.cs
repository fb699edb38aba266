// Stand-in for Thermo's RawFileReader library, which no registry here serves. It reads a
// plain-text stand-in of a RAW file and computes everything from it.
//
// One scan per line, scans numbered from 1 in line order; blank lines and lines starting with #
// are skipped. Tab-separated fields, numbers in the invariant culture:
//   1. retention time in minutes;
//   2. c for a centroid scan, p for a profile scan;
//   3. the scan filter, e.g. "FTMS + p NSI Full ms [100.00-1000.00]";
//   4. the data points, space-separated mz:intensity;
//   5. optional, for a profile scan: its centroid peaks, space-separated mz:intensity:charge.
using System.Globalization;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.RawFileReader;

public static class RawFileReaderAdapter {
	/// <summary>Reads the file once; a missing or malformed file shows in each accessor's FileError.</summary>
	public static IRawFileThreadManager ThreadedFileFactory(string fileName) => new ThreadManager(fileName);
}

internal record Scan(double RetentionTime, bool IsCentroid, string[] FilterWords, double[] Masses, double[] Intensities, double[][] Centroids);

internal sealed class ThreadManager : IRawFileThreadManager {
	private readonly List<Scan> _scans = new();
	private readonly string? _error;

	public ThreadManager(string fileName) {
		int lineNumber = 0;
		try {
			foreach (var line in File.ReadLines(fileName)) {
				lineNumber++;
				if (line.Trim().Length == 0 || line.StartsWith('#'))
					continue;
				var fields = line.Split('\t');
				if (fields.Length < 4 || fields[1] is not ("c" or "p"))
					throw new FormatException("expected retention time, c or p, filter and points");
				var points = Columns(fields[3], 2);
				var centroids = fields.Length > 4 ? Columns(fields[4], 3) : new[] { Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>() };
				_scans.Add(new Scan(double.Parse(fields[0], CultureInfo.InvariantCulture), fields[1] == "c", Words(fields[2]), points[0], points[1], centroids));
			}
		}
		catch (Exception ex) {
			_error = lineNumber == 0 ? $"{fileName}: {ex.Message}" : $"{fileName}, line {lineNumber}: {ex.Message}";
		}
	}

	/// <summary>Splits space-separated points of count ':'-separated numbers into count columns.</summary>
	private static double[][] Columns(string field, int count) {
		var points = field.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).ToArray();
		if (points.Any(p => p.Length != count))
			throw new FormatException($"a point needs {count} numbers separated by ':'");
		return Enumerable.Range(0, count).Select(c => points.Select(p => double.Parse(p[c], CultureInfo.InvariantCulture)).ToArray()).ToArray();
	}

	internal static string[] Words(string? filter) =>
		(filter ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);

	public IRawDataExtended CreateThreadAccessor() => new Accessor(_scans, _error);

	public void Dispose() {
	}
}

/// <summary>Reads the shared, unchanging scans; only the selected instrument is its own.</summary>
internal sealed class Accessor : IRawDataExtended {
	private readonly List<Scan> _scans;
	private bool _selected;

	public Accessor(List<Scan> scans, string? error) {
		_scans = scans;
		FileError = new FileError { ErrorMessage = error };
	}

	public FileError FileError { get; }
	public bool IsOpen => !FileError.HasError;

	public void SelectInstrument(Device device, int instrumentIndex) {
		if (!IsOpen)
			throw new InvalidOperationException($"File is not open: {FileError.ErrorMessage}");
		if (device != Device.MS || instrumentIndex != 1)
			throw new ArgumentException($"No instrument {device} {instrumentIndex}");
		_selected = true;
	}

	private List<Scan> Scans => _selected ? _scans : throw new InvalidOperationException("No instrument selected");

	private Scan At(int scanNumber) => scanNumber >= 1 && scanNumber <= Scans.Count
		? Scans[scanNumber - 1]
		: throw new ArgumentOutOfRangeException(nameof(scanNumber), $"Scan {scanNumber} is outside 1..{Scans.Count}");

	public RunHeader RunHeaderEx => new RunHeader { SpectraCount = Scans.Count };

	public double RetentionTimeFromScanNumber(int scanNumber) => At(scanNumber).RetentionTime;

	public ScanStatistics GetScanStatsForScanNumber(int scanNumber) {
		var scan = At(scanNumber);
		int top = scan.Intensities.Length == 0 ? -1 : Array.IndexOf(scan.Intensities, scan.Intensities.Max());
		return new ScanStatistics {
			TIC = scan.Intensities.Sum(),
			BasePeakIntensity = top < 0 ? 0 : scan.Intensities[top],
			BasePeakMass = top < 0 ? 0 : scan.Masses[top],
			IsCentroidScan = scan.IsCentroid
		};
	}

	public SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats) {
		var scan = At(scanNumber);
		return new SegmentedScan { Positions = scan.Masses.ToArray(), Intensities = scan.Intensities.ToArray() };
	}

	public CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks) {
		var peaks = At(scanNumber).Centroids;
		return new CentroidStream { Masses = peaks[0].ToArray(), Intensities = peaks[1].ToArray(), Charges = peaks[2].ToArray() };
	}

	public ChromatogramData GetChromatogramData(IChromatogramSettings[] settings, int startScan, int endScan, MassOptions? massOptions = null) {
		int first = startScan == -1 ? 1 : startScan, last = endScan == -1 ? Scans.Count : endScan;
		var scans = Enumerable.Range(first, Math.Max(0, last - first + 1)).Select(At).ToList();
		var result = new ChromatogramData { PositionsArray = new double[settings.Length][], IntensitiesArray = new double[settings.Length][] };
		for (int k = 0; k < settings.Length; k++) {
			var windows = settings[k].MassRanges.Select(r => (Low: r.Low - Widening(r.Low, massOptions), High: r.High + Widening(r.High, massOptions))).ToArray();
			IEnumerable<double> Inside(Scan s) => s.Intensities.Where((_, i) => windows.Any(w => s.Masses[i] >= w.Low && s.Masses[i] <= w.High));
			Func<Scan, double> intensity = settings[k].Trace switch {
				TraceType.TIC => s => s.Intensities.Sum(),
				TraceType.MassRange => s => Inside(s).Sum(),
				TraceType.BasePeak => s => (windows.Length == 0 ? s.Intensities : Inside(s)).DefaultIfEmpty().Max(),
				var trace => throw new NotSupportedException($"Trace type {trace} is not supported")
			};
			var filterWords = ThreadManager.Words(settings[k].Filter);
			var matching = scans.Where(s => filterWords.All(s.FilterWords.Contains)).ToList();
			result.PositionsArray[k] = matching.Select(s => s.RetentionTime).ToArray();
			result.IntensitiesArray[k] = matching.Select(intensity).ToArray();
		}
		return result;
	}

	/// <summary>How far a range end at this mass is widened: amu as given, mmu / 1000, ppm of the mass.</summary>
	private static double Widening(double mass, MassOptions? options) => options?.ToleranceUnits switch {
		null => 0,
		ToleranceUnits.amu => options.Tolerance,
		ToleranceUnits.mmu => options.Tolerance / 1000,
		_ => options.Tolerance * mass / 1e6
	};

	public void Dispose() {
	}
}
