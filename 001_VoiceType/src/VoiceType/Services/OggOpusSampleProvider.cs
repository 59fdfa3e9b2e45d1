/*
 * Turns an Ogg stream of Opus packets into 48 kHz mono float samples for NAudio. The constructor
 * consumes and checks the identification and comment headers, keeping the pre-skip count and a
 * linear gain scale. Later reads pull one audio packet at a time, decode it into a shared short
 * buffer and copy scaled samples out. _position and _end mark the unread part of that buffer,
 * while _preSkip and _decodedSamples carry leading-sample trimming and end-of-stream truncation
 * across packets. HasOpusHeader only peeks, so it can be checked before construction without
 * consuming a packet.
 */
using System.Buffers.Binary;
using System.IO;
using Concentus;
using Concentus.Structs;
using NAudio.Wave;
using NVorbis.Contracts;

namespace VoiceType.Services;

/// <summary>Decodes an Ogg Opus stream to mono float samples.</summary>
internal sealed class OggOpusSampleProvider:ISampleProvider,IDisposable
{
    private const int SampleRate=48000;
    /// <summary>
    /// The eight magic bytes are packed little-endian into one ulong so a single 64-bit read from a
    /// packet can be compared against them.
    /// </summary>
    private static readonly ulong OpusHead=BinaryPrimitives.ReadUInt64LittleEndian("OpusHead"u8);
    private static readonly ulong OpusTags=BinaryPrimitives.ReadUInt64LittleEndian("OpusTags"u8);
    private readonly IPacketProvider _packets;
    private readonly IOpusDecoder _decoder;
    /// <summary>
    /// 5760 samples: 120 ms at 48 kHz, the longest audio an Opus packet can carry.
    /// </summary>
    private readonly short[] _decoded=new short[SampleRate*120/1000];
    private readonly byte[] _encoded=new byte[64*1024];
    private readonly float _scale;
    private int _preSkip,_position,_end;
    private long _decodedSamples;

    static OggOpusSampleProvider(){
        // Makes every instance use the managed Concentus decoder.
        OpusCodecFactory.AttemptToUseNativeLibrary=false;
    }
    public static bool HasOpusHeader(IPacketProvider packets)
        =>packets.PeekNextPacket() is {} packet&&packet.TryPeekBits(64,out _)==OpusHead;
    public WaveFormat WaveFormat{get;}=WaveFormat.CreateIeeeFloatWaveFormat(SampleRate,1);

    public OggOpusSampleProvider(IPacketProvider packets)
    {
        _packets=packets;
        var header=packets.GetNextPacket()??throw new InvalidDataException("Missing Opus header.");
        try{
            // 152 bits is the 19-byte fixed part of the identification header read below.
            if(header.BitsRemaining<152||header.ReadBits(64)!=OpusHead)throw new InvalidDataException("Invalid Opus header.");
            ulong version=header.ReadBits(8),channels=header.ReadBits(8);_preSkip=(int)header.ReadBits(16);
            // Skips the 32-bit input sample rate, since output is always decoded at 48 kHz; output
            // gain is a signed Q7.8 dB value.
            header.SkipBits(32);var gain=(short)header.ReadBits(16);ulong family=header.ReadBits(8);
            if(version is 0 or>15||channels is not(1 or 2)||family!=0)throw new InvalidDataException("Unsupported Opus version or channel mapping.");
            // Converts Q7.8 dB to a linear factor and folds in the 1/32768 short-to-float step;
            // gain 256 (1 dB) gives about 1.122/32768.
            _scale=(float)Math.Pow(10,gain/5120.0)/32768;
        }finally{header.Done();}
        var tags=packets.GetNextPacket()??throw new InvalidDataException("Missing Opus tags.");
        try{if(tags.ReadBits(64)!=OpusTags)throw new InvalidDataException("Invalid Opus tags.");}finally{tags.Done();}
        _decoder=OpusCodecFactory.CreateDecoder(SampleRate,1);
    }

    public int Read(float[] buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));
    public int Read(Span<float> buffer)
    {
        int written=0;
        while(written<buffer.Length){
            if(_position==_end&&!ReadAudioPacket())break;
            int count=Math.Min(buffer.Length-written,_end-_position);
            // Clamped to [-1, 32767/32768] because a positive gain can push samples past full
            // scale.
            for(int i=0;i<count;i++)buffer[written+i]=Math.Clamp(_decoded[_position+i]*_scale,-1f,0x7fff/32768f);
            _position+=count;written+=count;
        }
        return written;
    }

    private bool ReadAudioPacket()
    {
        while(_packets.GetNextPacket() is {} packet){
            try{
                int size=packet.BitsRemaining/8;
                if(size==0||size>_encoded.Length)throw new InvalidDataException("Invalid Opus packet size.");
                for(int i=0;i<size;i++)_encoded[i]=(byte)packet.ReadBits(8);
                if(packet.IsShort)throw new InvalidDataException("Truncated Opus packet.");
                int samples=_decoder.Decode(_encoded.AsSpan(0,size),_decoded,_decoded.Length,false);
                // On the last packet the granule position, which counts all decoded samples
                // including pre-skip, limits output: with 96000 already decoded, granule 96500 and
                // 960 new samples, _end is 500.
                _end=packet.IsEndOfStream&&packet.GranulePosition is {} granule
                    ?(int)Math.Clamp(granule-_decodedSamples,0,samples):samples;
                // Pre-skip is consumed across packets: with 312 left and 960 decoded, _position
                // starts at 312 and _preSkip drops to 0. A packet lying wholly inside pre-skip
                // yields nothing, and the loop reads the next one.
                _decodedSamples+=samples;_position=Math.Min(_preSkip,_end);_preSkip-=_position;
                if(_position<_end)return true;
            }catch(OpusException ex){throw new InvalidDataException("Invalid Opus audio packet.",ex);}
            finally{packet.Done();}
        }
        // Returns false only when the packet source is exhausted, which ends Read with a short
        // count.
        return false;
    }
    public void Dispose()=>_decoder.Dispose();
}
