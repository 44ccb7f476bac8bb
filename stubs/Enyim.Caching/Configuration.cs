// Stand-in for the Enyim memcached client's configuration (Enyim.Caching.Configuration): the
// settings that MemCache sets, and the handler of the enyim.com/memcached App.config section.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Xml;

namespace Enyim.Caching.Configuration
{
	public class MemcachedClientConfiguration
	{
		private readonly List<IPEndPoint> servers = new List<IPEndPoint>();
		private readonly SocketPoolConfiguration socketPool = new SocketPoolConfiguration();

		public IList<IPEndPoint> Servers
		{
			get { return servers; }
		}

		public SocketPoolConfiguration SocketPool
		{
			get { return socketPool; }
		}

		public Type KeyTransformer { get; set; }

		public Type NodeLocator { get; set; }

		public Type Transcoder { get; set; }
	}

	public class SocketPoolConfiguration
	{
		public int MinPoolSize { get; set; }

		/// <summary>
		/// The most idle connections the client keeps open.
		/// </summary>
		public int MaxPoolSize { get; set; } = 10;
	}

	/// <summary>
	/// Reads &lt;servers&gt;&lt;add address="127.0.0.1" port="11211" /&gt;&lt;/servers&gt;.
	/// </summary>
	public sealed class MemcachedClientSection : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			var configuration = new MemcachedClientConfiguration();

			foreach (XmlElement server in section.SelectNodes("servers/add"))
			{
				var address = IPAddress.Parse(server.GetAttribute("address"));
				configuration.Servers.Add(new IPEndPoint(address, int.Parse(server.GetAttribute("port"))));
			}

			return configuration;
		}
	}
}
