// Stand-in for ComponentAce's zlib ZInputStream (ComponentAce.Compression.Libs.zlib), which no
// registry serves: it inflates a zlib stream (2-byte header, deflate data) with System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace ComponentAce.Compression.Libs.zlib {
    public class ZInputStream {
        private Stream Source;
        private DeflateStream Inflater = null;

        public ZInputStream(Stream pSource) {
            Source = pSource;
        }

        // reads up to count inflated bytes; 0 at the end of the data
        public int read(byte[] buffer, int offset, int count) {
            if (Inflater == null) {
                if (Source.ReadByte() < 0 || Source.ReadByte() < 0) return 0;
                Inflater = new DeflateStream(Source, CompressionMode.Decompress, true);
            }
            return Inflater.Read(buffer, offset, count);
        }

        public void Close() {
            if (Inflater != null) Inflater.Close();
            Source.Close();
        }
    }
}
