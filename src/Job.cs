/*
 * Wraps a Windows Job Object set to kill on close. The constructor creates the job and sets the
 * limit, throwing Win32Exception if either step fails. Add puts a process into the job, and
 * Dispose closes the handle, which ends every process still in it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RecompCook;

/// <summary>
/// A kill-on-close Job Object: every process a build starts — compilers,
/// shells, the git operations run through bash — is a member of it, so
/// cancel kills the whole tree and a crashed launcher can't leave a build
/// running on the PC.
/// </summary>
sealed class Job : IDisposable
{
    /// <summary>
    /// volatile and the gate lock let Dispose be called from more than one thread. The handle is
    /// zeroed after it is closed.
    /// </summary>
    volatile nint handle;
    readonly object gate = new();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateJobObjectW(nint security, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(nint job, JobInformationClass kind, ref Limits limits, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(nint job, nint process);

    [DllImport("kernel32.dll")]
    static extern bool TerminateJobObject(nint job, uint code);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    public Job()
    {
        // A null name creates an unnamed job that only this handle refers to.
        handle = CreateJobObjectW(0, null);
        // Only Flags is set; every other limit field stays zero.
        var info = new Limits { Flags = (uint)JobLimit.KillOnClose };
        if (handle == 0 || !SetInformationJobObject(handle, JobInformationClass.ExtendedLimitInformation,
                ref info, Marshal.SizeOf<Limits>()))
            throw new Win32Exception();
    }

    public void Add(Process p)
    {
        if (!AssignProcessToJobObject(handle, p.Handle)) throw new Win32Exception();
    }

    public void Dispose()
    {
        lock (gate) { CloseHandle(handle); handle = 0; }
    }

    /// <summary>
    /// 9 is JobObjectExtendedLimitInformation in the Win32 API.
    /// </summary>
    enum JobInformationClass { ExtendedLimitInformation = 9 }

    [Flags]
    enum JobLimit : uint { KillOnClose = 0x00002000 }

    /// <summary>
    /// Start of the JOBOBJECT_EXTENDED_LIMIT_INFORMATION layout. The basic
    /// limit block has to be complete — its Affinity field is pointer-sized,
    /// and a short block is read past its end — but the tail after it isn't
    /// needed to kill on close.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Limits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public nuint MinWorkingSet, MaxWorkingSet;
        public uint ActiveProcesses;
        public nuint Affinity;
        public uint Priority, Scheduling;
        /// <summary>
        /// The six I/O counters follow the basic block in the native layout, so the memory fields
        /// after them land at the right offsets.
        /// </summary>
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
}
