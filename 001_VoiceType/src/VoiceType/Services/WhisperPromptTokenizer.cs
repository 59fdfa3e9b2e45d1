using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceType.Services;

/// <summary>
/// Counts prompt tokens the way whisper.cpp does, from the vocabulary stored in the ggml model
/// header, so the dictionary prompt can be fitted to the model's context.
/// </summary>
internal sealed class WhisperPromptTokenizer
{
    private const uint GgmlMagic = 0x67676d6c;
    private static readonly ConcurrentDictionary<string, WhisperPromptTokenizer> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// whisper.cpp's pre-split pattern. It matches bytes, and its letter, digit and space classes
    /// are ASCII only, so each UTF-8 byte is one Latin-1 character here and a Cyrillic word falls
    /// into the "other" class together with any punctuation next to it.
    /// </summary>
    private static readonly Regex WordPattern = new(
        @"'s|'t|'re|'ve|'m|'ll|'d| ?[A-Za-z]+| ?[0-9]+| ?[^ \t\n\v\f\rA-Za-z0-9]+|[ \t\n\v\f\r]+(?![^ \t\n\v\f\r])|[ \t\n\v\f\r]+",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Token texts as Latin-1 strings of their bytes; a later duplicate wins, as in whisper.cpp.
    /// </summary>
    private readonly Dictionary<string, int> _tokens;
    private readonly int _longestToken;

    private WhisperPromptTokenizer(Dictionary<string, int> tokens, int textContext)
    {
        _tokens = tokens;
        _longestToken = tokens.Keys.Max(token => token.Length);
        ContextCapacity = textContext / 2;
    }

    /// <summary>
    /// whisper.cpp keeps at most half the text context for the prompt: 224 tokens for 448.
    /// </summary>
    public int ContextCapacity { get; }

    /// <summary>
    /// Cached per path, since every prompt build asks again. A missing or unreadable file throws
    /// an IOException, a file that is not a ggml Whisper model an InvalidDataException.
    /// </summary>
    public static WhisperPromptTokenizer ForModel(string modelPath) =>
        Cache.GetOrAdd(Path.GetFullPath(modelPath), Load);

    /// <summary>
    /// Greedy longest match inside each pre-split word; bytes with no token are skipped uncounted.
    /// </summary>
    public int CountTokens(string text)
    {
        var count = 0;
        foreach (Match word in WordPattern.Matches(Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(text))))
        {
            var value = word.Value;
            var start = 0;
            while (start < value.Length)
            {
                var end = Math.Min(value.Length, start + _longestToken);
                while (end > start && !_tokens.ContainsKey(value[start..end]))
                    end--;
                if (end > start)
                    count++;
                start = end > start ? end : start + 1;
            }
        }
        return count;
    }

    /// <summary>
    /// Reads the header: magic, eleven hyperparameters (n_text_ctx is the sixth), the mel filters,
    /// then the vocabulary as length-prefixed byte strings. Only the start of the file is read.
    /// </summary>
    private static WhisperPromptTokenizer Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        using var reader = new BinaryReader(stream);
        if (reader.ReadUInt32() != GgmlMagic)
            throw new InvalidDataException("Not a ggml Whisper model.");
        var hyperparameters = new int[11];
        for (var index = 0; index < hyperparameters.Length; index++)
            hyperparameters[index] = reader.ReadInt32();
        var melCount = reader.ReadInt32();
        var fftCount = reader.ReadInt32();
        if (melCount < 0 || fftCount < 0)
            throw new InvalidDataException("Invalid mel filters.");
        stream.Seek(4L * melCount * fftCount, SeekOrigin.Current);
        var vocabularySize = reader.ReadInt32();
        if (vocabularySize <= 0 || vocabularySize > 1_000_000 || hyperparameters[5] <= 0)
            throw new InvalidDataException("Invalid vocabulary.");
        var tokens = new Dictionary<string, int>(vocabularySize, StringComparer.Ordinal);
        for (var id = 0; id < vocabularySize; id++)
        {
            var length = reader.ReadUInt32();
            var bytes = length <= 1024 ? reader.ReadBytes((int)length) : [];
            if (bytes.Length != length)
                throw new InvalidDataException("Invalid vocabulary token.");
            tokens[Encoding.Latin1.GetString(bytes)] = id;
        }
        return new WhisperPromptTokenizer(tokens, hyperparameters[5]);
    }
}
