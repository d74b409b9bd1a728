/*
 * Checks three text rules of the viewer: how an Alert takes its title from a message, how parsed
 * sections merge through a shared id cache, and how a SelectList filters its items by leading
 * text. The two section tests share one Parse helper and a Hashtable that plays the cache, so
 * later parses see the Sections stored by earlier ones.
 */
using System.Collections;
using System.Reflection;
using Xunit;

namespace Viewer.Tests
{
	public class RuleTests
	{
		/// <summary>
		/// A title element's inner text wins. Otherwise tags are dropped, the entities map as in
		/// the third row, CR and LF each become one space, and longer text keeps only its first 80
		/// characters.
		/// </summary>
		[Theory]
		[InlineData("x<title>My <b>T</b></title>y", "My <b>T</b>")]
		[InlineData("Hi <b>you</b><br>now", "Hi younow")]
		[InlineData("a&amp;b &quot;c&quot; &lt;d&gt; e&f", "ab \"c\" <d> e&f")]
		[InlineData("one\r\ntwo", "one  two")]
		[InlineData("0123456789012345678901234567890123456789012345678901234567890123456789012345678901234567890", "01234567890123456789012345678901234567890123456789012345678901234567890123456789")]
		public void AlertTitleIsTheTitleElseTheTextCappedAt80(string msg, string title)
		{
			Assert.Equal(title, new Alert("f", null, msg).Title);
		}

		/// <summary>
		/// Section.Parse is static and non-public, so it is reached by reflection; the cache maps
		/// section ids to the Section objects already parsed.
		/// </summary>
		static Section Parse(string html, Hashtable cache)
		{
			return typeof(Section).GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { html, cache }) as Section;
		}

		[Fact]
		public void SectionParseAppendAndPrependMergeIntoTheCachedSection()
		{
			Hashtable cache = new Hashtable();
			Section s = Parse("<sect id=x><li>B</li></sect>", cache);
			// With action=append or prepend, the Section already cached under that id is returned
			// and gets the new inner html at its end or start.
			Assert.Same(s, Parse("<sect id=x action=append><li>C</li></sect>", cache));
			Assert.Same(s, Parse("<sect id=x action=prepend><li>A</li></sect>", cache));
			Assert.Equal("<li>A</li><li>B</li><li>C</li>", s.InnerHtml);
			// Without an action, the same id builds a fresh Section that replaces the cached one.
			Section r = Parse("<sect id=x><li>D</li></sect>", cache);
			Assert.NotSame(s, r);
			Assert.Same(r, cache["x"]);
			// a canvas ends at its own closer, though a sect follows it
			Parse("<sect id=pg><canvas id=cv>r 0,0,1,1;</canvas><sect id=s2>x</sect></sect>", cache);
			// The canvas id is cached in the same table as sect ids.
			Assert.Equal("r 0,0,1,1;", (cache["cv"] as Section).InnerHtml);
		}

		[Fact]
		public void SelectListShowsTheItemsStartingWithTheTextIgnoringCase()
		{
			Hashtable cache = new Hashtable();
			SelectList l = new SelectList();
			l.ListImport(Parse("<sect id=f><li>banana</li><li>Avocado</li><li>apple</li><li>cherry</li></sect>", cache));
			// Matching ignores case. The result lists apple before Avocado, which is not the order
			// they were imported in.
			l.ShowList("A");
			Assert.Equal(2, l.Items.Count);
			Assert.Equal("apple", l.Items[0].Text);
			Assert.Equal("Avocado", l.Items[1].Text);
			// Empty text matches all four items.
			l.ShowList("");
			Assert.Equal(4, l.Items.Count);
			Assert.True(l.ContainsLeadText("CH"));
			// Prefix matching also ignores case; "bz" fails because only the first letter matches.
			Assert.False(l.ContainsLeadText("bz"));
			Assert.False(l.ContainsLeadText("d"));
		}
	}
}
