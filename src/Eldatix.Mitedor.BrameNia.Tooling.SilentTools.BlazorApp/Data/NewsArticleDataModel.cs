/*
 * Holds one news article with flags marking it new or updated; equality compares only the hash
 * built from ID and last-update seconds, ignoring every other field.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class NewsArticleDataModel
{
	public string ID { get; set; }

	public string Title { get; set; }

	public string Summary { get; set; }

	public string Content { get; set; }

	public string Author { get; set; }

	public DateTimeOffset PublishedDate { get; set; }

	public DateTimeOffset LastUpdate { get; set; }

	public bool IsNew { get; set; }

	public bool IsUpdated { get; set; }

	public override int GetHashCode()
	{
		// Hashes the concatenated string, e.g. ID "a1" at 42 seconds hashes "a142"; changes to
		// LastUpdate below one second leave it unchanged.
		return (ID + LastUpdate.ToUnixTimeSeconds()).GetHashCode();
	}

	public override bool Equals(object obj)
	{
		if (!(obj is NewsArticleDataModel))
		{
			return false;
		}
		return (obj as NewsArticleDataModel).GetHashCode() == GetHashCode();
	}
}
