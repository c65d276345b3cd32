/*
 * Creates a single Windows job object whose processes are killed when its handle closes, and adds
 * processes to it. Failures in creation or assignment are only logged, so the program keeps
 * running without the job.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MiveVio
{
    /// <summary>Объект задания Windows: его процессы закрываются вместе с программой.</summary>
    internal class Job
    {
        readonly IntPtr handle;

        public Job()
        {
            handle = Native.CreateJobObjectW(IntPtr.Zero, null);
            var info = new Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            info.BasicLimitInformation.LimitFlags = 0x2000; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            if (handle == IntPtr.Zero || !Native.SetInformationJobObject(handle, 9, ref info, (uint)Marshal.SizeOf(info)))
                Log.Write("задание процессов не создано");
        }

        public void Add(Process p)
        {
            // Without a job handle, Add does nothing and logs nothing. An assignment failure is
            // logged and otherwise ignored.
            if (handle != IntPtr.Zero && !Native.AssignProcessToJobObject(handle, p.Handle))
                Log.Write("процесс " + p.Id + " не добавлен в задание");
        }
    }
}
