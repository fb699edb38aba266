// Stand-in for Thermo's RawFileReader library, which no registry here serves: the enumerations
// that Pythermo.ParallelFetcher uses, with the values its callers pass as ints.
namespace ThermoFisher.CommonCore.Data;

public enum Device {
	MS
}

public enum TraceType {
	MassRange = 0,
	TIC = 1,
	BasePeak = 2
}

public enum ToleranceUnits {
	mmu = 0,
	ppm = 1,
	amu = 2
}
