/*
 * Tracks how many bytes of session buffers are handed out: Allocate adds the size, Deallocate
 * subtracts it and clears the caller's reference, and Initialize resets the count. Interlocked
 * keeps the counter consistent across threads.
 */
using System;

namespace EvroVio {
    // data buffers of the sessions: taken with Allocate, handed back with Deallocate
    public static class TMemoryAllocator {
        private static long AllocatedSize = 0;

        public static void Initialize() {
            AllocatedSize = 0;
        }

        public static byte[] Allocate(int Size) {
            System.Threading.Interlocked.Add(ref AllocatedSize, Size);
            return new byte[Size];
        }

        public static void Deallocate(ref byte[] Buffer) {
            // A null buffer is ignored, so a second Deallocate on the same variable subtracts
            // nothing.
            if (Buffer == null) return;
            System.Threading.Interlocked.Add(ref AllocatedSize, -Buffer.Length);
            Buffer = null;
        }
    }
}
