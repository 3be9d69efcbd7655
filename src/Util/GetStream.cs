/*
 * Wraps a string's UTF-8 bytes in a new MemoryStream positioned at zero.
 */
using System.IO;
using System.Text;

namespace GarsaNex.Util;

public static class GetStream
{
    public static Stream FromString(string text)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
}
