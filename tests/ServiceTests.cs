/*
 * Tests three helpers: the ordered dictionary's order keeping, index access and pair semantics;
 * the stopwatch's fractional milliseconds; and HTML search highlighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.CommandExpert.Common.Services;
using Ordered = Agilent.CommandExpert.Common.Collections;
using Xunit;

namespace Agilent.CommandExpert.Common.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void OrderedDictionaryKeepsTheOrderGiven()
		{
			// The order is c,a, then c,b,a, then x,c,b,a. Setting "a" keeps its place, "d" is
			// appended, and removing x leaves c,b,a,d; a second remove returns false.
			Ordered.OrderedDictionary<string, int> map = new Ordered.OrderedDictionary<string, int>();
			map.Add("c", 3);
			map.Add("a", 1);
			map.Insert(1, "b", 2);
			map.Insert(0, "x", 0);
			map["a"] = 10;
			map["d"] = 4;
			Assert.True(map.Remove("x"));
			Assert.False(map.Remove("x"));
			Assert.Equal(new[] { "c", "b", "a", "d" }, map.Select(p => p.Key));
			Assert.Equal(new[] { 3, 2, 10, 4 }, map.Values);
			// For each position, GetKey and IndexOf invert each other, and GetValue matches the
			// indexer.
			for (int i = 0; i < map.Count; ++i)
			{
				Assert.Equal(i, map.IndexOf(map.GetKey(i)));
				Assert.Equal(map[map.GetKey(i)], map.GetValue(i));
			}

			// As pairs, Contains and Remove match on both key and value. After b is removed,
			// CopyTo at offset 1 leaves slot 0 at its default, with a null key.
			ICollection<KeyValuePair<string, int>> pairs = map;
			Assert.Contains(new KeyValuePair<string, int>("a", 10), pairs);
			Assert.DoesNotContain(new KeyValuePair<string, int>("a", 1), pairs);
			Assert.False(pairs.Remove(new KeyValuePair<string, int>("b", 3)));
			Assert.True(pairs.Remove(new KeyValuePair<string, int>("b", 2)));
			KeyValuePair<string, int>[] copy = new KeyValuePair<string, int>[4];
			pairs.CopyTo(copy, 1);
			Assert.Equal(new[] { null, "c", "a", "d" }, copy.Select(p => p.Key));
			Assert.Equal(2, map.IndexOf("d"));

			// A null value matches a null pair value and no other.
			ICollection<KeyValuePair<string, string>> nulls = new Ordered.OrderedDictionary<string, string> { { "n", null } };
			Assert.True(nulls.Contains(new KeyValuePair<string, string>("n", null)));
			Assert.False(nulls.Contains(new KeyValuePair<string, string>("n", "v")));
		}

		[Fact]
		public void StopwatchGivesFractionalMilliseconds()
		{
			DoublePrecisionStopwatch watch = new DoublePrecisionStopwatch();
			watch.Start();
			watch.Stop();
			// The tolerance is one tick.
			Assert.Equal(watch.Elapsed.TotalMilliseconds, watch.FractionalElapsedMilliseconds, 1.0 / TimeSpan.TicksPerMillisecond);
		}

		[Fact]
		public void SearchTermsAreHighlightedOutsideTagsOnly()
		{
			// Matching ignores case and treats "a.b" literally, so "axb" is left alone; "State"
			// inside the tag's attribute is not wrapped, and an empty term list returns the input
			// unchanged.
			string html = "<img title=\"State\">a.b state axb";
			Assert.Equal("<img title=\"State\"><span class=\"hl\">a.b</span> <span class=\"hl\">state</span> axb",
				ServiceSearchHTML.ShowSearchResults(html, new List<string> { "STATE", "a.b" }));
			Assert.Equal(html, ServiceSearchHTML.ShowSearchResults(html, new List<string>()));
		}
	}
}
