/*
 * Protobuf-net contract that pairs a file name with PNG bytes.
 */
using ProtoBuf;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializablePicture
{
    [ProtoMember(1)]
    public string FileName = "";
    [ProtoMember(2)]
    public byte[] PngData;

    public SerializablePicture(string fileName, byte[] pngData)
    {
        FileName = fileName;
        PngData = pngData;
    }

    /// <summary>
    /// Protobuf-net uses this parameterless constructor to create instances while reading.
    /// </summary>
    public SerializablePicture()
    {
    }
}
