/*
 * Copies a managed string into a newly allocated BSTR, writes its address through the caller's
 * pointer, and frees that BSTR on disposal.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace msclr.interop
{
    internal class BstrWrapper : context_node_base, IDisposable
    {
        public unsafe BstrWrapper(char** _to_object, string from)
        {
            // The caller's pointer receives the buffer this wrapper owns and frees, so it stays
            // valid only until disposal.
            _ip = Marshal.StringToBSTR(from);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void cleanup()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_ip);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the BSTR the same way.
            if (disposing)
            {
                cleanup();
            }
            else
            {
                cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private IntPtr _ip = IntPtr.Zero;

    }
}
