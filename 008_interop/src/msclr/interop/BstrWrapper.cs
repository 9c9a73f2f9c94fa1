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
            IntPtr pInput = Marshal.StringToBSTR(from);
            _ip = pInput;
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
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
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
