using ProtoBuf;

namespace Garvivo.Processing
{
	/// <summary>A pending creation or deletion of a sphere or picture, kept until the cloud has it.</summary>
	[ProtoContract]
	public class CreateDeleteChange
	{
		/// <summary>
		/// Protobuf field numbers identify stored data; keep them unchanged.
		/// </summary>
		[ProtoMember(1)] public long ChangeTime;
		[ProtoMember(2)] public long LastUpdateCloudTime;
	}
}
