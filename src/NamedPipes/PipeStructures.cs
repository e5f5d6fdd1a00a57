/*
 * Declares managed versions of the Win32 SECURITY_ATTRIBUTES and SECURITY_DESCRIPTOR structures,
 * whose field order matters because struct layout follows declaration order.
 */
using System;


namespace SolmeRo.NamedPipes
{
    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    public struct SECURITY_DESCRIPTOR
    {
        private byte Revision;
        private byte Sbz1;
        private UInt16 Control;
        private IntPtr Owner;
        private IntPtr Group;
        private IntPtr Sacl;
        private IntPtr Dacl;
    }
}
