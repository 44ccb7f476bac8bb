// Stand-in for ServiceStack's Redis serializers (ServiceStack.Redis.Support) that RedisCache uses:
// any serializable object to bytes and back.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ServiceStack.Redis.Support
{
	public interface ISerializer
	{
		byte[] Serialize(object value);

		object Deserialize(byte[] someBytes);
	}

	public class OptimizedObjectSerializer : ISerializer
	{
		public byte[] Serialize(object value)
		{
			using (var mem = new MemoryStream())
			{
				new BinaryFormatter().Serialize(mem, value);
				return mem.ToArray();
			}
		}

		public object Deserialize(byte[] someBytes)
		{
			using (var mem = new MemoryStream(someBytes))
			{
				return new BinaryFormatter().Deserialize(mem);
			}
		}
	}
}
