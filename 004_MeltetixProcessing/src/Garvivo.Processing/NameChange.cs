using ProtoBuf;

namespace Garvivo.Processing
{
	/// <summary>A pending rename of a sphere or picture, kept until the cloud has it.</summary>
	[ProtoContract]
	public class NameChange
	{
		/// <summary>
		/// Protobuf tags. Keep the numbers stable so pending renames saved earlier still load.
		/// </summary>
		[ProtoMember(1)] public long ChangeTime;
		[ProtoMember(2)] public long LastUpdateCloudTime;
		[ProtoMember(3)] public string NewName;
	}
}
