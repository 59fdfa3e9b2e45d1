namespace VoiceType.Services {
    internal static class DataFileCrc {
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(index => {
            uint value = (uint)index;
            // This table is the reflected CRC-32 polynomial used by zip and PNG.
            for (int bit = 0; bit < 8; bit++) value = (value >> 1) ^ ((value & 1) == 0 ? 0 : 0xEDB88320);
            return value;
        }).ToArray();

        internal static uint Compute(string path, CancellationToken token) {
            using FileStream file = File.OpenRead(path);
            return Copy(file, Stream.Null, file.Length, token);
        }

        internal static uint Copy(Stream source, Stream target, long expectedSize, CancellationToken token,
            System.Security.Cryptography.IncrementalHash? digest = null) {
            byte[] buffer = new byte[256 * 1024];
            long total = 0;
            uint crc = uint.MaxValue;
            int read;
            while ((read = source.Read(buffer)) > 0) {
                token.ThrowIfCancellationRequested();
                // The check runs before the bytes are written, so the target never receives more
                // than the declared size.
                if ((total += read) > expectedSize) throw new InvalidDataException("Expanded component exceeds declared size.");
                for (int index = 0; index < read; index++) crc = Table[(crc ^ buffer[index]) & 0xFF] ^ (crc >> 8);
                digest?.AppendData(buffer, 0, read);
                target.Write(buffer, 0, read);
            }
            // A short source fails as well, so the returned CRC always covers exactly the declared
            // size.
            if (total != expectedSize) throw new InvalidDataException("Truncated component.");
            return ~crc;
        }
    }
}
