using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace Pythermo.ParallelFetcher;

/// <summary>
/// Parallel XIC (extracted ion chromatogram) reader using thread-safe
/// independent accessors. Mirrors ParallelScanReader.
/// </summary>
public class ParallelXICReader : IDisposable {
	private readonly IRawFileThreadManager _threadManager;
	private readonly int _maxDegreeOfParallelism;
	private bool _disposed;

	public ParallelXICReader(string rawFilePath, int maxDegreeOfParallelism = 4) {
		if (string.IsNullOrEmpty(rawFilePath))
			throw new ArgumentNullException(nameof(rawFilePath));
		if (maxDegreeOfParallelism < 1)
			throw new ArgumentException("Must be at least 1", nameof(maxDegreeOfParallelism));

		_threadManager = RawFileReaderAdapter.ThreadedFileFactory(rawFilePath);
		_maxDegreeOfParallelism = maxDegreeOfParallelism;

		// Verify the file opens cleanly (mirrors ParallelScanReader's constructor verification)
		// and that the run header can be read.
		using (var accessor = _threadManager.CreateThreadAccessor()) {
			if (accessor.FileError != null && accessor.FileError.HasError) {
				throw new Exception($"Failed to open RAW file: {accessor.FileError.ErrorMessage}");
			}
			// The MS device is selected before RunHeaderEx is read, so the check applies to the MS
			// device.
			accessor.SelectInstrument(Device.MS, 1);
			// Read the spectra count as a health check that RunHeaderEx is populated on this accessor.
			_ = accessor.RunHeaderEx.SpectraCount;
		}
	}

	/// <summary>
	/// Fetch multiple XICs in parallel, synchronously. Thin blocking wrapper
	/// around <see cref="FetchXICsAsync"/>.
	/// </summary>
	/// <param name="mzs">Target m/z values, one per query.</param>
	/// <param name="tolerances">Tolerance per query (interpreted via toleranceUnits).</param>
	/// <param name="msFilters">MS filter string per query, e.g. "ms" or "Full ms2".</param>
	/// <param name="toleranceUnits">Per query, a <see cref="ToleranceUnits"/> value.</param>
	/// <param name="traceTypes">Per query, a <see cref="TraceType"/> value.</param>
	public XICData[] FetchXICs(double[] mzs, double[] tolerances, string[] msFilters, int[] toleranceUnits, int[] traceTypes) {
		// GetAwaiter().GetResult() rethrows the original exception, such as the ArgumentException
		// for mismatched lengths, rather than wrapping it in an AggregateException.
		return FetchXICsAsync(mzs, tolerances, msFilters, toleranceUnits, traceTypes).GetAwaiter().GetResult();
	}

	/// <summary>
	/// Fetch multiple XICs in parallel.
	///
	/// Each worker thread owns one independent accessor for the entire lifetime of this call
	/// (selected once per worker, not per group). Queries are partitioned across workers
	/// round-robin (query i goes to worker i % workerCount), so worker w handles queries
	/// w, w+workerCount, w+2*workerCount, ... Within a worker, queries sharing an
	/// identical mass-tolerance configuration are batched into one
	/// GetChromatogramData call, using <see cref="MassOptionsKey"/> as the grouping key.
	///
	/// Results are returned in the same order as the input queries. Failures
	/// (worker setup fails, batch call fails) yield an empty XICData for the affected
	/// queries rather than aborting the entire call.
	/// </summary>
	public async Task<XICData[]> FetchXICsAsync(
		double[] mzs,
		double[] tolerances,
		string[] msFilters,
		int[] toleranceUnits,
		int[] traceTypes) {
		// When mzs is empty, the other arrays are never checked.
		if (mzs == null || mzs.Length == 0)
			return Array.Empty<XICData>();

		int n = mzs.Length;
		if (tolerances.Length != n || msFilters.Length != n || toleranceUnits.Length != n || traceTypes.Length != n)
			throw new ArgumentException("All per-query parameter arrays must have the same length");

		// There are never more workers than queries, so every worker gets at least one query and
		// every group is non-empty, which ExecuteGroup relies on through indices[0].
		int workerCount = Math.Min(_maxDegreeOfParallelism, n);
		// Each index belongs to exactly one worker, so workers write here without locking. Every
		// slot is filled on success, on group failure and on setup failure.
		var results = new XICData[n];

		var tasks = new Task[workerCount];
		for (int w = 0; w < workerCount; w++) {
			// The lambda captures a copy made in this iteration. The loop variable w is shared by
			// all iterations and has usually moved on by the time a task runs.
			int workerIdx = w;
			tasks[w] = Task.Run(() => {
				// Partition: queries workerIdx, workerIdx+workerCount, ...
				var myQueries = new List<int>();
				// For example, with n = 10 and workerCount = 4, worker 1 gets queries 1, 5 and 9.
				for (int i = workerIdx; i < n; i += workerCount)
					myQueries.Add(i);

				// One accessor per worker, held for its entire slice of queries.
				IRawDataExtended? accessor = null;
				try {
					accessor = _threadManager.CreateThreadAccessor();
					accessor.SelectInstrument(Device.MS, 1);
				}
				catch (Exception ex) {
					foreach (var idx in myQueries)
						results[idx] = new XICData(idx) { RetentionTimes = Array.Empty<double>(), Intensities = Array.Empty<double>() };
					Console.WriteLine($"[ERROR] XIC worker {workerIdx} setup failed: {ex.Message}");
					// The accessor is not null when creation worked but SelectInstrument failed.
					accessor?.Dispose();
					// Returning here skips the finally below, which would otherwise call Dispose
					// on a null accessor.
					return;
				}

				try {
					// Group this worker's queries by identical mass-tolerance config
					// (grouping key = MassOptions effective for that query).
					var groups = myQueries.GroupBy(i => MassOptionsKey(i, traceTypes, tolerances, toleranceUnits));
					foreach (var group in groups) {
						var indices = group.ToList();
						try {
							ExecuteGroup(accessor, indices, mzs, tolerances, msFilters, toleranceUnits, traceTypes, results);
						}
						catch (Exception ex) {
							foreach (var idx in indices)
								results[idx] = new XICData(idx) { RetentionTimes = Array.Empty<double>(), Intensities = Array.Empty<double>() };
							Console.WriteLine($"[ERROR] XIC group ({group.Key}) on worker {workerIdx}: {ex.Message}");
						}
					}
				}
				finally {
					accessor.Dispose();
				}
			});
		}

		await Task.WhenAll(tasks);
		return results;
	}

	/// <summary>
	/// Whether a query uses a mass window: always for mass-range traces, and for
	/// base-peak traces only when the tolerance is positive.
	/// </summary>
	private static bool NeedsWindow(int i, int[] traceTypes, double[] tolerances) {
		var tt = (TraceType)traceTypes[i];
		if (tt == TraceType.MassRange)
			return true;
		// A base-peak trace with a tolerance of zero or less gets no mass window.
		if (tt == TraceType.BasePeak && tolerances[i] > 0)
			return true;
		return false;
	}

	/// <summary>Grouping key derived from the single source of truth: the effective tolerance config.</summary>
	private static string MassOptionsKey(int i, int[] traceTypes, double[] tolerances, int[] toleranceUnits) {
		// All windowless queries share one key whatever their tolerance, so a tolerance of 5 and
		// one of 10 land in the same call.
		if (!NeedsWindow(i, traceTypes, tolerances))
			return "none";
		// The "R" format keeps doubles that differ only in late digits apart, so they do not merge
		// into one group with the wrong tolerance.
		return $"{tolerances[i]:R}|{toleranceUnits[i]}";
	}

	private void ExecuteGroup(
		IRawDataPlus accessor,
		List<int> indices,
		double[] mzs,
		double[] tolerances,
		string[] msFilters,
		int[] toleranceUnits,
		int[] traceTypes,
		XICData[] results) {
		var traceSettings = new IChromatogramSettings[indices.Count];
		for (int k = 0; k < indices.Count; k++) {
			int i = indices[k];
			var s = new ChromatogramTraceSettings((TraceType)traceTypes[i]) {
				Filter = msFilters[i]
			};
			if (NeedsWindow(i, traceTypes, tolerances)) {
				// The range has zero width. The only width comes from the group's MassOptions
				// tolerance.
				s.MassRanges = new[] { new ThermoFisher.CommonCore.Data.Business.Range(mzs[i], mzs[i]) };
			}
			traceSettings[k] = s;
		}

		// Every member of the group has the same key, so the first query stands for the whole
		// group's tolerance and units.
		int rep = indices[0];
		// Build MassOptions only when the group's queries use a mass window.
		MassOptions? massOptions = NeedsWindow(rep, traceTypes, tolerances)
			? new MassOptions { Tolerance = tolerances[rep], ToleranceUnits = (ToleranceUnits)toleranceUnits[rep] }
			: null;

		var data = massOptions == null
			? accessor.GetChromatogramData(traceSettings, -1, -1)
			: accessor.GetChromatogramData(traceSettings, -1, -1, massOptions);

		// The output arrays follow the order of traceSettings, so element k belongs to query
		// indices[k].
		for (int k = 0; k < indices.Count; k++) {
			int i = indices[k];
			results[i] = new XICData(i) {
				RetentionTimes = data.PositionsArray[k],
				Intensities = data.IntensitiesArray[k]
			};
		}
	}

	public void Dispose() {
		if (!_disposed) {
			_threadManager?.Dispose();
			_disposed = true;
		}
		GC.SuppressFinalize(this);
	}

	~ParallelXICReader() {
		Dispose();
	}
}
