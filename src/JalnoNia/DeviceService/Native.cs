/*
 * The Win32 calls that the service needs and .NET does not wrap: the process ID of a pipe client,
 * service status from the service control manager, a waitable handle on another process and its
 * exit code, and the critical-process mark.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;

namespace JalnoNia.DeviceService
{
	internal static class Native
	{
		private const uint ScManagerConnect = 0x0001;
		private const uint ServiceQueryStatus = 0x0004;
		private const int ScStatusProcessInfo = 0;
		private const uint Synchronize = 0x00100000;
		private const uint ProcessQueryLimitedInformation = 0x1000;
		private const uint StillActive = 259;
		private const int ProcessBreakOnTermination = 29;

		/// <summary>
		/// SERVICE_STATUS_PROCESS.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ServiceStatus
		{
			public uint ServiceType;
			public ServiceControllerStatus CurrentState;
			public uint ControlsAccepted;
			public uint Win32ExitCode;
			public uint ServiceSpecificExitCode;
			public uint CheckPoint;
			public uint WaitHint;
			public uint ProcessId;
			public uint ServiceFlags;
		}

		/// <summary>
		/// Null when the client's process cannot be told.
		/// </summary>
		public static uint? GetPipeClientProcessId(SafePipeHandle pipe)
		{
			return GetNamedPipeClientProcessId(pipe, out var processId) ? processId : null;
		}

		/// <summary>
		/// Null when the process cannot be opened, for example because it has already gone.
		/// </summary>
		public static WaitHandle OpenProcessExitHandle(uint processId)
		{
			var handle = OpenProcess(Synchronize | ProcessQueryLimitedInformation, false, processId);
			if (handle.IsInvalid)
			{
				handle.Dispose();
				return null;
			}

			return new ProcessWaitHandle(handle);
		}

		/// <summary>
		/// Null while the process still runs, or when its exit code cannot be read.
		/// </summary>
		public static long? GetExitCode(WaitHandle exitHandle)
		{
			if (!GetExitCodeProcess(exitHandle.SafeWaitHandle, out var exitCode) || exitCode == StillActive)
				return null;

			return exitCode;
		}

		/// <summary>
		/// Sets or clears the mark that makes Windows stop with a bug check when this process ends;
		/// false when that failed.
		/// </summary>
		public static bool SetCriticalProcess(bool critical)
		{
			var value = critical ? 1 : 0;
			return NtSetInformationProcess(GetCurrentProcess(), ProcessBreakOnTermination, ref value, sizeof(int)) >= 0;
		}

		/// <summary>
		/// One connection to the service control manager, kept open for repeated status queries.
		/// </summary>
		public sealed class ServiceStatusReader : IDisposable
		{
			private readonly IntPtr manager;

			public ServiceStatusReader()
			{
				manager = OpenSCManager(null, null, ScManagerConnect);
				if (manager == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not connect to the SCM.");
			}

			/// <summary>
			/// Null when the service cannot be opened, for example because it does not exist.
			/// </summary>
			public ServiceStatus? Query(string serviceName)
			{
				var service = OpenService(manager, serviceName, ServiceQueryStatus);
				if (service == IntPtr.Zero)
					return null;

				try
				{
					return QueryServiceStatusEx(service, ScStatusProcessInfo, out var status,
						Marshal.SizeOf<ServiceStatus>(), out _) ? status : null;
				}
				finally
				{
					CloseServiceHandle(service);
				}
			}

			public void Dispose()
			{
				CloseServiceHandle(manager);
			}
		}

		private sealed class ProcessWaitHandle : WaitHandle
		{
			public ProcessWaitHandle(SafeWaitHandle handle)
			{
				SafeWaitHandle = handle;
			}
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern SafeWaitHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetExitCodeProcess(SafeWaitHandle process, out uint exitCode);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("ntdll.dll")]
		private static extern int NtSetInformationProcess(IntPtr process, int informationClass, ref int information,
			int length);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, out ServiceStatus status,
			int bufferSize, out int bytesNeeded);

		[DllImport("advapi32.dll")]
		private static extern bool CloseServiceHandle(IntPtr handle);
	}
}
