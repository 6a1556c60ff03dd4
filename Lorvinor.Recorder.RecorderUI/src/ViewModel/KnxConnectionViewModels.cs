/*
 * View models that wrap a shared DbConnectionStringBuilder so a property grid can edit KNX
 * connection settings in place. Each derived class exposes a few connection-string entries as
 * typed properties: routing has a multicast address, tunneling has a host address and a NAT flag,
 * and USB adds none. Every setter writes straight into the builder and raises PropertyChanged, so
 * the builder itself holds all state.
 */
namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	using System;
	using System.ComponentModel;
	using System.Data.Common;
	using System.Net;
	using GalaSoft.MvvmLight;

	public class KnxConnectionViewModel : ViewModelBase
	{
		/// <summary>
		/// The builder passed in by the caller; edits made here show up in that same object.
		/// </summary>
		private readonly DbConnectionStringBuilder _connectionString;

		public KnxConnectionViewModel(DbConnectionStringBuilder connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Browsable(false) keeps this and the other infrastructure members out of the property
		/// grid.
		/// </summary>
		[Browsable(false)]
		public new bool IsInDesignMode
		{
			get { return base.IsInDesignMode; }
		}

		[Browsable(false)]
		internal DbConnectionStringBuilder ConnectionStringBuilder
		{
			get { return _connectionString; }
		}

		public override string ToString()
		{
			return _connectionString.ToString();
		}

		[Browsable(false)]
		public virtual string ShortConnectionString
		{
			get
			{
				// Connections without a "Type" entry give null; the tunneling subclass overrides
				// this to return the host address instead.
				if (!_connectionString.ContainsKey(@"Type"))
				{
					return null;
				}
				return _connectionString[@"Type"].ToString();
			}
		}
	}

	public class KnxRoutingConnectionViewModel : KnxConnectionViewModel
	{
		public KnxRoutingConnectionViewModel(DbConnectionStringBuilder connectionString)
			: base(connectionString)
		{
		}

		[LocalizedDisplayName("PropName_KnxRouting_MulticastAddress")]
		[LocalizedDescription("PropDesc_KnxRouting_MulticastAddress")]
		public string MulticastAddress
		{
			get
			{
				return ConnectionStringBuilder.ContainsKey(@"MulticastAddress")
					? (string) ConnectionStringBuilder[@"MulticastAddress"]
					: null;
			}
			set
			{
				// Compares the raw input with the stored text, so retyping the same string neither
				// writes nor raises an event.
				if (!Equals(value, MulticastAddress))
				{
					// IPAddress.Parse throws FormatException on text that is not an address, so
					// invalid input never reaches the builder.
					var ip = string.IsNullOrEmpty(value) ? null : IPAddress.Parse(value);
					// The parsed address is stored in its canonical form, e.g.
					// "FF02:0:0:0:0:0:0:1" becomes "ff02::1"; a null or empty input stores null,
					// which removes the key, so the getter returns null again.
					ConnectionStringBuilder[@"MulticastAddress"] = ip != null ? ip.ToString() : null;
					RaisePropertyChanged(() => MulticastAddress);
				}
			}
		}
	}

	public class KnxTunnelingConnectionViewModel : KnxConnectionViewModel
	{
		public KnxTunnelingConnectionViewModel(DbConnectionStringBuilder connectionString)
			: base(connectionString)
		{
		}

		[LocalizedDisplayName("PropName_KnxTunneling_IPAddress")]
		[LocalizedDescription("PropDesc_KnxTunneling_IPAddress")]
		public string IPAddress
		{
			get
			{
				return ConnectionStringBuilder.ContainsKey(@"HostAddress")
					? (string) ConnectionStringBuilder[@"HostAddress"]
					: null;
			}
			set
			{
				if (!Equals(value, IPAddress))
				{
					// Same parse-and-normalise path as the routing multicast address, but stored
					// under the "HostAddress" key.
					var ip = string.IsNullOrEmpty(value) ? null : System.Net.IPAddress.Parse(value);
					ConnectionStringBuilder[@"HostAddress"] = ip != null ? ip.ToString() : null;
					RaisePropertyChanged(() => IPAddress);
				}
			}
		}

		[LocalizedDisplayName("PropName_KnxTunneling_UseNAT")]
		[LocalizedDescription("PropDesc_KnxTunneling_UseNAT")]
		public bool UseNAT
		{
			get
			{
				bool useNat;
				// A missing key or a stored text that bool.TryParse rejects (e.g. "yes") both read
				// as false; only text such as "True" or "true" gives true.
				return ConnectionStringBuilder.ContainsKey(@"UseNAT") && bool.TryParse((string) ConnectionStringBuilder[@"UseNAT"], out useNat) &&
				       useNat;
			}
			set
			{
				if (!Equals(value, UseNAT))
				{
					ConnectionStringBuilder[@"UseNAT"] = value;
					RaisePropertyChanged(() => UseNAT);
				}
			}
		}

		/// <summary>
		/// Shows the host address as the short form, in place of the base class's "Type" entry.
		/// </summary>
		[Browsable(false)]
		public override string ShortConnectionString
		{
			get { return IPAddress; }
		}
	}

	/// <summary>
	/// Adds no properties, so the grid shows only what the base class leaves browsable.
	/// </summary>
	public class KnxUsbConnectionViewModel : KnxConnectionViewModel
	{
		public KnxUsbConnectionViewModel(DbConnectionStringBuilder connectionString)
			: base(connectionString)
		{
		}
	}
}
