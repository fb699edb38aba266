// Stand-in for Thermo's RawFileReader library, which no registry here serves: the data types
// that Pythermo.ParallelFetcher builds or reads.
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.Data.Business;

public class FileError {
	public bool HasError => ErrorMessage != null;
	public string? ErrorMessage { get; init; }
}

public class RunHeader {
	public int SpectraCount { get; init; }
}

public class ScanStatistics {
	public double TIC { get; init; }
	public double BasePeakIntensity { get; init; }
	public double BasePeakMass { get; init; }
	public bool IsCentroidScan { get; init; }
}

public class SegmentedScan {
	public double[] Positions { get; init; } = Array.Empty<double>();
	public double[] Intensities { get; init; } = Array.Empty<double>();
}

public class CentroidStream {
	public double[] Masses { get; init; } = Array.Empty<double>();
	public double[] Intensities { get; init; } = Array.Empty<double>();
	public double[] Charges { get; init; } = Array.Empty<double>();
}

/// <summary>One row of retention times and one of intensities per requested trace, in order.</summary>
public class ChromatogramData {
	public double[][] PositionsArray { get; init; } = Array.Empty<double[]>();
	public double[][] IntensitiesArray { get; init; } = Array.Empty<double[]>();
}

public class Range {
	public double Low { get; }
	public double High { get; }

	public Range(double low, double high) {
		Low = low;
		High = high;
	}
}

/// <summary>Widens every mass range of a chromatogram request on both sides.</summary>
public class MassOptions {
	public double Tolerance { get; set; }
	public ToleranceUnits ToleranceUnits { get; set; }
}

public class ChromatogramTraceSettings : IChromatogramSettings {
	public TraceType Trace { get; }
	/// <summary>Words that a scan's filter must all contain; null or empty matches every scan.</summary>
	public string? Filter { get; set; }
	public Range[] MassRanges { get; set; } = Array.Empty<Range>();

	public ChromatogramTraceSettings(TraceType trace) {
		Trace = trace;
	}
}
