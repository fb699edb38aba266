// Stand-in for Thermo's RawFileReader library, which no registry here serves: the interfaces
// through which Pythermo.ParallelFetcher reads a file.
using ThermoFisher.CommonCore.Data.Business;

namespace ThermoFisher.CommonCore.Data.Interfaces;

public interface IChromatogramSettings {
	TraceType Trace { get; }
	string? Filter { get; }
	Business.Range[] MassRanges { get; }
}

public interface IRawDataPlus {
	FileError FileError { get; }
	bool IsOpen { get; }
	RunHeader RunHeaderEx { get; }
	void SelectInstrument(Device device, int instrumentIndex);
	double RetentionTimeFromScanNumber(int scanNumber);
	ScanStatistics GetScanStatsForScanNumber(int scanNumber);
	SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats);
	CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks);
	/// <summary>Traces over scans startScan..endScan (-1: the first, resp. the last scan).</summary>
	ChromatogramData GetChromatogramData(IChromatogramSettings[] settings, int startScan, int endScan, MassOptions? massOptions = null);
}

/// <summary>An accessor of its own for one thread.</summary>
public interface IRawDataExtended : IRawDataPlus, IDisposable {
}

/// <summary>A file read once, handing out independent accessors.</summary>
public interface IRawFileThreadManager : IDisposable {
	IRawDataExtended CreateThreadAccessor();
}
