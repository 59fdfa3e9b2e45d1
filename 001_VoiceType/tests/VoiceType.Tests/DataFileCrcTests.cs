namespace VoiceType.Tests;

public class DataFileCrcTests {
    [Fact]
    public void Crc_of_known_bytes() {
        using MemoryStream source = new("123456789"u8.ToArray());
        // Copy returns the CRC of the bytes it copies. 0xCBF43926 is the standard CRC-32 check
        // value for "123456789".
        Assert.Equal(0xCBF43926u, VoiceType.Services.DataFileCrc.Copy(source, Stream.Null, 9, CancellationToken.None));
    }
}
