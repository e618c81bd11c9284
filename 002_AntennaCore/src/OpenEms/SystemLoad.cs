namespace AntennaCore.OpenEms;

using System.Runtime.InteropServices;

/// <summary>
/// How hard the machine is working while a simulation runs: its CPU from the change in
/// GetSystemTimes between samples, its memory from GlobalMemoryStatusEx.
/// </summary>
public sealed class SystemLoad
{
	[DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);
	[DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

	/// <summary>A FILETIME is a struct of two 32-bit fields, not the 64-bit value a C# programmer expects.</summary>
	private struct FileTime
	{
		public uint Low, High;
		/// <summary>
		/// Example: High=1, Low=5 gives 4294967301.
		/// </summary>
		public ulong Value => ((ulong)High << 32) | Low;
	}

	/// <summary>MEMORYSTATUSEX: two 32-bit fields and seven 64-bit ones, 64 bytes in all.</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct MemoryStatus
	{
		/// <summary>
		/// GlobalMemoryStatusEx needs this set to the struct's size before the call.
		/// </summary>
		public uint Length;
		public uint MemoryLoad;
		public ulong TotalPhys, AvailPhys;
		public ulong TotalPageFile, AvailPageFile;
		public ulong TotalVirtual, AvailVirtual;
		public ulong AvailExtendedVirtual;
	}

	private ulong _idle;
	private ulong _total;

	public SystemLoad()
	{
		// Off Windows the baseline stays zero, and Sample returns null there.
		if (OperatingSystem.IsWindows())
			ReadTimes(out _idle, out _total);
	}

	private static void ReadTimes(out ulong idle, out ulong total)
	{
		GetSystemTimes(out var i, out var k, out var u);
		idle = i.Value;
		// Kernel time from GetSystemTimes includes idle time, so busy time is the total minus
		// idle.
		total = k.Value + u.Value;
	}

	/// <summary>
	/// The CPU percentage since the last call, and the memory load with the used and
	/// total physical memory in GiB.
	/// </summary>
	public (double CpuPercent, double MemoryPercent, double MemoryGb, double MemoryTotalGb)? Sample()
	{
		if (!OperatingSystem.IsWindows())
			return null;
		ReadTimes(out var idle, out var total);
		var dTotal = total - _total;
		var dIdle = idle - _idle;
		// The first sample covers the time since construction. A zero interval reports 0 rather
		// than dividing by zero.
		var cpu = dTotal > 0 ? 100.0 * (dTotal - dIdle) / dTotal : 0;
		_idle = idle;
		_total = total;

		var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
		// On failure the CPU baseline has already moved on, so that interval is lost.
		if (!GlobalMemoryStatusEx(ref status))
			return null;
		var totalGb = status.TotalPhys / 1024.0 / 1024 / 1024;
		return (cpu, status.MemoryLoad, (status.TotalPhys - status.AvailPhys) / 1024.0 / 1024 / 1024, totalGb);
	}
}
