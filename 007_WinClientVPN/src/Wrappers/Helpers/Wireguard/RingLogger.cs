using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WinClient.VPN.Wrappers.Helpers.Wireguard;

/// <summary>
/// Reads the tunnel service's ring log: a uint32 magic, a uint32 index of the next slot to be
/// written, then 2048 slots of { int64 time in Unix nanoseconds, 512-byte NUL-terminated text }.
/// </summary>
public class RingLogger
{
    private const uint Magic = 0xbadbabe;
    private const int MaxLines = 2048;
    private const int MaxLineLength = 512;

    private readonly FileStream _stream;

    public RingLogger(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Lines oldest first, each as "time: text"; empty slots are skipped.
    /// </summary>
    public List<string> ReadLines()
    {
        var lines = new List<string>();
        var reader = new BinaryReader(_stream);
        _stream.Position = 0;
        if (reader.ReadUInt32() != Magic)
        {
            throw new InvalidDataException("Not a ring log");
        }

        uint nextIndex = reader.ReadUInt32();
        for (uint i = 0; i < MaxLines; i++)
        {
            _stream.Position = 8 + (long)((nextIndex + i) % MaxLines) * (8 + MaxLineLength);
            long timeNs = reader.ReadInt64();
            byte[] text = reader.ReadBytes(MaxLineLength);
            if (timeNs == 0)
            {
                continue;
            }

            int length = Array.IndexOf(text, (byte)0);
            var time = DateTimeOffset.FromUnixTimeMilliseconds(timeNs / 1000000).UtcDateTime;
            lines.Add($"{time:yyyy-MM-dd HH:mm:ss.fff}: {Encoding.UTF8.GetString(text, 0, length < 0 ? text.Length : length)}");
        }

        return lines;
    }

    public void Close()
    {
        _stream.Dispose();
    }
}
