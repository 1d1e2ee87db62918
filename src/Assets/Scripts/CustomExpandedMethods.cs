using UnityEngine;
using System;

public static class CustomExpandedMethods
{

    /// <summary>
    /// Whole seconds since 1970-01-01, truncated to int. The DateTime Kind is not considered, so a
    /// local time is counted as it stands.
    /// </summary>
    public static int TimeToUnix(this DateTime time)
    {
        return (int)(time - new DateTime(1970, 1, 1)).TotalSeconds;
    }
    public static DateTime UnixToTime(this int unix)
    {
        return new DateTime(1970, 1, 1) + new TimeSpan(0, 0, unix);
    }
    // The text's UTF-8 bytes, cut at a whole character to fit a record's place of maxLength bytes.
    public static byte[] ToUTF8(this string text, int maxLength)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        int length = Math.Min(bytes.Length, maxLength);
        // A byte of the form 10xxxxxx continues a character, so the cut steps back onto a lead
        // byte. For example, "é" with maxLength 1 gives zero bytes.
        while (length < bytes.Length && (bytes[length] & 0xC0) == 0x80)
            length--;
        Array.Resize(ref bytes, length);
        return bytes;
    }
}
