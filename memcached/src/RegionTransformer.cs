/*
 * Puts the region code and a colon in front of every cache key, so key "user" in region "eu"
 * becomes "eu:user", and a null region gives ":user".
 */
namespace memcached
{
	public class RegionTransformer : Enyim.Caching.Memcached.IMemcachedKeyTransformer
	{
		private string regionCode;

		public RegionTransformer()
		{
		}

		public RegionTransformer(string regionCode)
		{
			RegionCode = regionCode;
		}

		public string RegionCode
		{
			get { return regionCode; }
			set { regionCode = value; }
		}

		public string Transform(string key)
		{
			return RegionCode + ":" + key;
		}
	}
}
