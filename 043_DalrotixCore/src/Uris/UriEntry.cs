/*
 * Holds facts about one URI as a sealed record of independently settable properties. No logic here
 * computes or checks them, so whoever sets them keeps pairs like Fragment and HasFragment
 * consistent.
 */
using System;

namespace Dalrotix.Core.Uris
{
	/// <summary>
	/// As a record, two entries are equal only when every property below matches.
	/// </summary>
	public sealed record UriEntry
	{
		public Uri Uri
		{
			get;
			set;
		}
		public long UriHash
		{
			get;
			set;
		}
		public string OriginalUrl
		{
			get;
			set;
		}
		public string Fragment
		{
			get;
			set;
		}
		public bool HasFragment
		{
			get;
			set;
		}
		public bool Self
		{
			get;
			set;
		}
		public bool IsInternal
		{
			get;
			set;
		}
		public bool IsLocalHost
		{
			get;
			set;
		}
		public bool IsIpAddress
		{
			get;
			set;
		}
		public bool Exclude
		{
			get;
			set;
		}
		public bool IsSubdomain
		{
			get;
			set;
		}
		public bool IsProtocolRelative
		{
			get;
			set;
		}
	}
}
