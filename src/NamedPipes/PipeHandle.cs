/*
 * Pairs a native pipe handle with its connection state; an int handle is wrapped as an IntPtr, and
 * the parameterless constructor uses -1 with state NotSet.
 */
using System;

namespace SolmeRo.NamedPipes
{
    public sealed class PipeHandle
    {
        public IntPtr Handle;
        public Comm.InterProcessConnectionState State;

        public PipeHandle(int hnd)
        {
            this.Handle = new IntPtr(hnd);
            State = Comm.InterProcessConnectionState.NotSet;
        }

        public PipeHandle(int hnd, Comm.InterProcessConnectionState state)
        {
            this.Handle = new IntPtr(hnd);
            State = state;
        }
        public PipeHandle()
        {
            this.Handle = new IntPtr(-1);
            State = Comm.InterProcessConnectionState.NotSet;
        }
    }
}
