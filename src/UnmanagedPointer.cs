/*
 * Holds a native pointer with the allocator it came from, so Dispose or the finalizer frees it
 * through the matching Marshal call; an implicit conversion passes the raw IntPtr on.
 */
using System;
using System.Runtime.InteropServices;

namespace Valrolio
{
    internal sealed class UnmanagedPointer : IDisposable
    {
        AllocMethod m_meth;
        IntPtr m_ptr;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        //Don't forget to dispose!!
        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Zeroing after freeing makes repeat Dispose or finalizer calls do nothing, so the
            // memory is freed at most once.
            if (m_ptr != IntPtr.Zero)
            {
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }

                m_ptr = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// After disposal this yields IntPtr.Zero.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }
}
