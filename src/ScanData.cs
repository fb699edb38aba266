namespace Pythermo.ParallelFetcher;

/// <summary>
/// Represents a single scan's parsed result.
/// </summary>
public class ScanData {
	public int ScanNumber { get; set; }
	public double RetentionTime { get; set; }
	/// <summary>
	/// Masses, Intensities and Charges start as empty arrays, so they are never null even when they
	/// are not filled.
	/// </summary>
	public double[] Masses { get; set; } = Array.Empty<double>();
	public double[] Intensities { get; set; } = Array.Empty<double>();
	public double TotalIonCurrent { get; set; }
	public double BasePeakIntensity { get; set; }
	public double BasePeakMass { get; set; }
	public double[] Charges { get; set; } = Array.Empty<double>();

	public ScanData(int scanNumber) {
		ScanNumber = scanNumber;
	}
}

/// <summary>
/// Represents a single extracted ion chromatogram's parsed result.
/// </summary>
public class XICData {
	/// <summary>Index of the query this XIC corresponds to (position in the input arrays).</summary>
	public int QueryIndex { get; set; }
	/// <summary>
	/// Empty arrays are also what a failed query returns, so a failure looks the same as an empty
	/// trace.
	/// </summary>
	public double[] RetentionTimes { get; set; } = Array.Empty<double>();
	public double[] Intensities { get; set; } = Array.Empty<double>();

	public XICData(int queryIndex) {
		QueryIndex = queryIndex;
	}
}
