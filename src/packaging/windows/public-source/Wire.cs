/*
 * Frames text messages for a pipe. Encode and Decode convert between objects and JSON, Write sends
 * a 4-byte length prefix in BitConverter byte order plus UTF-8 bytes, and Read reverses that.
 * WriteWorkerRequest instead sends newline-terminated text with no prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class Wire
{
    internal const string Pipe = "notVPN.Desktop.v1";
    internal static string Encode(object value) { return new JavaScriptSerializer().Serialize(value); }
    internal static Dictionary<string, object> Decode(string text) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
    internal static void Write(Stream stream, string message)
    {
        byte[] payload = Encoding.UTF8.GetBytes(message);
        // This 32768-byte cap matches the upper bound Read enforces, so an oversized message fails
        // on the sending side.
        if (payload.Length > 32768) throw new InvalidDataException();
        byte[] header = BitConverter.GetBytes(payload.Length);
        stream.Write(header, 0, 4); stream.Write(payload, 0, payload.Length); stream.Flush();
    }
    private static byte[] ReadExact(Stream stream, int size)
    {
        byte[] value = new byte[size]; int offset = 0;
        while (offset < size)
        {
            var task = stream.ReadAsync(value, offset, size - offset);
            // The 4-second limit applies to each chunk read, not the whole message.
            if (!task.Wait(4000)) throw new IOException("Pipe timeout");
            // A zero count means the stream ended; without this check the loop would never finish.
            int count = task.GetAwaiter().GetResult(); if (count == 0) throw new EndOfStreamException(); offset += count;
        }
        return value;
    }
    internal static string Read(Stream stream)
    {
        int length = BitConverter.ToInt32(ReadExact(stream, 4), 0);
        // The lower bound rejects lengths below 2, so "{}" is the smallest message accepted.
        if (length < 2 || length > 32768) throw new InvalidDataException();
        // The strict decoder throws on malformed UTF-8 rather than substituting replacement
        // characters.
        return new UTF8Encoding(false, true).GetString(ReadExact(stream, length));
    }
    internal static void WriteWorkerRequest(Stream stream, string message)
    {
        byte[] payload = new UTF8Encoding(false, true).GetBytes(message + "\n");
        // The finally block zeroes the encoded bytes even when the size check or write throws.
        try
        {
            if (payload.Length > 32768) throw new InvalidDataException();
            stream.Write(payload, 0, payload.Length); stream.Flush();
        }
        finally { Array.Clear(payload, 0, payload.Length); }
    }
}
