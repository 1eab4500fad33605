/*
 * Samples kernel-mode CPU time for the master and storage processes from Windows performance
 * counters and returns their sum as an integer load figure.
 */
using System.Diagnostics;

namespace WatchDogService.Diagnostics
{
	public static class  ServiceDiagnostics
	{
		static string MasterProcessName = "RSMasterService";
		static string StorageProcessName = "RSStorageService";

		/// <summary>
		/// Both counters are created once, when the class is first used, and are shared by every
		/// call.
		/// </summary>
		static PerformanceCounter MasterPC = new PerformanceCounter("Process", "% Privileged Time", MasterProcessName);
		static PerformanceCounter StoragePC = new PerformanceCounter("Process", "% Privileged Time", StorageProcessName);

		public static int SumRunningService()
		{
			// NextValue reports usage since the previous call on the same counter, so the first
			// sample reads 0.
			float masterCpuTime = MasterPC.NextValue();
			float storageCpuTime = StoragePC.NextValue();

			// The cast truncates, so 12.7 plus 3.6 gives 16.
			return (int)(masterCpuTime+storageCpuTime);
		}
	}
}
