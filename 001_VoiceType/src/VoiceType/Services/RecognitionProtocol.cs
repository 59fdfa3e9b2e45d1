/*
 * Frames each message as one line of JSON text. WriteAsync serializes a value and writes it as a
 * line, and ReadAsync reads one line and deserializes it. ReadAsync throws when the stream has
 * ended, when the line is over the limit, or when the JSON deserializes to null.
 */
using System.IO;
using System.Text.Json;

namespace VoiceType.Services;

internal static class RecognitionProtocol
{
    /// <summary>
    /// The limit counts characters and is checked only after the whole line has already been read
    /// into memory.
    /// </summary>
    internal const int MaximumMessageLength = 4_000_000;

    public static Task WriteAsync<T>(StreamWriter writer, T value, CancellationToken token) =>
        writer.WriteLineAsync(JsonSerializer.Serialize(value).AsMemory(), token);

    public static async Task<T> ReadAsync<T>(StreamReader reader, CancellationToken token)
    {
        string? line = await reader.ReadLineAsync(token);
        if (line is null)
            throw new EndOfStreamException("Рабочий процесс закрыл канал распознавания.");
        if (line.Length > MaximumMessageLength)
            throw new InvalidDataException("Сообщение распознавания слишком большое.");
        T? value = JsonSerializer.Deserialize<T>(line);
        return value ?? throw new InvalidDataException("Пустое сообщение распознавания.");
    }
}

internal sealed record RecognitionMessage(
    string Kind,
    string? Detail = null,
    RecognitionWorkerResult? Result = null);
