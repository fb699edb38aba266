using System.Collections.Concurrent;
using System.Linq;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace Pythermo.ParallelFetcher;

/// <summary>
/// Parallel scan reader using thread-safe independent accessors.
/// Each worker thread gets its own IRawDataExtended instance.
/// </summary>
public class ParallelScanReader : IDisposable {
	private readonly IRawFileThreadManager _threadManager;
	private readonly int _maxDegreeOfParallelism;
	private bool _disposed;

	/// <summary>
	/// Create a parallel scan reader for the given RAW file.
	/// </summary>
	/// <param name="rawFilePath">Path to the .RAW file</param>
	/// <param name="maxDegreeOfParallelism">Maximum number of parallel workers (default: 4)</param>
	public ParallelScanReader(string rawFilePath, int maxDegreeOfParallelism = 4) {
		if (string.IsNullOrEmpty(rawFilePath))
			throw new ArgumentNullException(nameof(rawFilePath));
		if (maxDegreeOfParallelism < 1)
			throw new ArgumentException("Must be at least 1", nameof(maxDegreeOfParallelism));

		// Get the thread manager for parallel access
		_threadManager = RawFileReaderAdapter.ThreadedFileFactory(rawFilePath);
		_maxDegreeOfParallelism = maxDegreeOfParallelism;

		// Verify the file can be opened
		using (var accessor = _threadManager.CreateThreadAccessor()) {
			if (accessor.FileError != null && accessor.FileError.HasError) {
				throw new Exception($"Failed to open RAW file: {accessor.FileError.ErrorMessage}");
			}
		}
	}

	/// <summary>
	/// Fetch multiple scans in parallel.
	/// </summary>
	/// <param name="scanNumbers">Scan numbers to fetch (1-based)</param>
	/// <param name="centroid">If true, return centroid data for profile scans; if false, return raw scan data</param>
	/// <returns>Array of ScanData objects sorted by scan number</returns>
	public ScanData[] FetchScans(int[] scanNumbers, bool? centroid = null) {
		// A null or empty request returns an empty array without opening any accessor.
		if (scanNumbers == null || scanNumbers.Length == 0)
			return Array.Empty<ScanData>();

		// Use ConcurrentBag to collect results (order doesn't matter yet, we'll sort later)
		var results = new ConcurrentBag<ScanData>();

		// Configure parallel options
		var options = new ParallelOptions { MaxDegreeOfParallelism = _maxDegreeOfParallelism };

		// Process scans in parallel
		Parallel.ForEach(scanNumbers, options, (scanNumber) => {
			ProcessScan(scanNumber, centroid, results);
		});

		// The bag's order depends on thread timing, so sorting gives a stable order by scan
		// number; repeated scan numbers end up next to each other.
		return results.OrderBy(s => s.ScanNumber).ToArray();
	}

	private void ProcessScan(int scanNumber, bool? centroid, ConcurrentBag<ScanData> results) {
		// Unlike the XIC reader, a new accessor is created and released for every scan, not once
		// per worker.
		try {
			// Create a thread-local accessor
			using (var accessor = _threadManager.CreateThreadAccessor()) {
				if (accessor.FileError != null && accessor.FileError.HasError) {
					throw new Exception($"File error: {accessor.FileError.ErrorMessage}");
				}

				// Verify accessor is ready
				if (!accessor.IsOpen) {
					throw new Exception($"Accessor is not open for scan {scanNumber}");
				}

				// Per-thread accessor must select the MS instrument before reading scans.
				accessor.SelectInstrument(Device.MS, 1);

				// Read the scan
				var scanData = ReadScan(accessor, scanNumber, centroid);
				results.Add(scanData);
			}
		}
		catch (Exception ex) {
			// Capture errors in bounds check scenarios
			var emptyScan = new ScanData(scanNumber) {
				Masses = Array.Empty<double>(),
				Intensities = Array.Empty<double>()
			};
			results.Add(emptyScan);
			// Log the error but don't crash the parallel operation
			Console.WriteLine($"[ERROR] Scan {scanNumber}: {ex.Message}");
		}
	}

	private ScanData ReadScan(IRawDataPlus accessor, int scanNumber, bool? centroid) {
		var result = new ScanData(scanNumber);

		// Get RT and scan stats
		result.RetentionTime = accessor.RetentionTimeFromScanNumber(scanNumber);
		var scanStats = accessor.GetScanStatsForScanNumber(scanNumber);

		result.TotalIonCurrent = scanStats.TIC;
		result.BasePeakIntensity = scanStats.BasePeakIntensity;
		result.BasePeakMass = scanStats.BasePeakMass;

		// Handle centroid vs profile data
		if (!scanStats.IsCentroidScan && (centroid == true)) {
			// Return centroid peak list for profile data
			var centroidStream = accessor.GetCentroidStream(scanNumber, false);
			result.Masses = centroidStream.Masses;
			result.Intensities = centroidStream.Intensities;
			result.Charges = centroidStream.Charges;
		}
		else {
			// Return raw spectrum data (profile or already-centroid)
			var segmentedScan = accessor.GetSegmentedScanFromScanNumber(scanNumber, scanStats);
			result.Masses = segmentedScan.Positions;
			result.Intensities = segmentedScan.Intensities;
			// This zero-filled array has the same length as Masses, so Masses, Intensities and
			// Charges stay parallel arrays.
			result.Charges = new double[result.Masses.Length]; // No charge info in segmented scans
		}

		return result;
	}

	/// <summary>
	/// Dispose of managed resources.
	/// </summary>
	public void Dispose() {
		// The flag makes repeat calls do nothing, so the thread manager is disposed at most once,
		// whether disposal comes from user code or the finalizer.
		if (!_disposed) {
			_threadManager?.Dispose();
			_disposed = true;
		}
		GC.SuppressFinalize(this);
	}

	~ParallelScanReader() {
		Dispose();
	}
}
