/*
 * Unit tests that drive viewer components directly, without a signed-in app: the expiry queue's
 * ordering, the rich text box's HTML output, the font dialog's return values, the key cache's save
 * and load, and page parsing, saving and drawing. Edited and Typed build a rich text box in a
 * throwaway form, drive its inner text box and hand back its Html, so the rich-text checks are
 * plain string comparisons. Private controls and handlers are reached by name through Ui.Get and
 * Ui.Call, so renaming them breaks these tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Viewer.Tests
{
	public class ContactRuleTests
	{
		[Fact]
		public void ExpireQueueFiresTheEarliestExpiryFirst()
		{
			ExpireQueue q = new ExpireQueue();
			List<string> fired = new List<string>();
			// The action may run on a thread other than the test's, so the list is locked both
			// here and in the wait condition.
			ExpireAction a = e => { lock (fired) fired.Add(e.node.InnerHtml); };
			// "late" is added before "early" but with the larger value, so the order fired shows
			// the queue sorts by expiry and not by insertion.
			q.Add(new HtmlNode("late"), 2, a);
			q.Add(new HtmlNode("early"), 0, a);
			Ui.Wait(() => { lock (fired) return fired.Count == 2; }, "both expired");
			// Shutdown comes before the assert, so no callback can touch the list while it is
			// compared.
			q.Shutdown();
			Assert.Equal(new[] { "early", "late" }, fired);
		}

		/// <summary>
		/// The box is added to a form before Initialize runs, and Html is read before the form and
		/// its controls are disposed.
		/// </summary>
		static string Edited(Action<RichTextBox, TextBox> edit)
		{
			using (Form f = new Form())
			{
				RichTextBox rtb = new RichTextBox();
				f.Controls.Add(rtb);
				rtb.Initialize();
				edit(rtb, Ui.Get(rtb, "text_box") as TextBox);
				return rtb.Html;
			}
		}

		/// <summary>
		/// Runs come in groups of four: bold, size, colour, text. The style is set before each text
		/// is inserted, so it applies to that text; for example (true, Normal, none, "a", false,
		/// Normal, none, "b") gives "&lt;b&gt;a&lt;/b&gt;b".
		/// </summary>
		static string Typed(params object[] runs)
		{
			return Edited((rtb, tb) =>
			{
				for (int i = 0; i < runs.Length; i += 4)
				{
					rtb.Bold = (bool)runs[i];
					rtb.FontSize = (RichFontSize)runs[i + 1];
					rtb.FontColor = (Color)runs[i + 2];
					tb.SelectedText = (string)runs[i + 3];
				}
			});
		}

		[Fact]
		public void RichTextHtmlOpensEachStyledRunFromPlainText()
		{
			// A colour with alpha zero writes no color attribute, as the plain "ab" result shows.
			Color none = Color.FromArgb(0);
			Assert.Equal("ab", Typed(false, RichFontSize.Normal, none, "ab"));
			Assert.Equal("<b>a</b>b", Typed(true, RichFontSize.Normal, none, "a", false, RichFontSize.Normal, none, "b"));
			Assert.Equal("<font size=-1 >a</font>", Typed(false, RichFontSize.Small, none, "a"));
			// Each run gets its own font element, with the colour outside the bold, even when both
			// runs share a colour.
			Assert.Equal("<font color=#FF0000><b>a</b></font><font color=#FF0000>b</font>",
				Typed(true, RichFontSize.Normal, Color.Red, "a", false, RichFontSize.Normal, Color.Red, "b"));
			// Typed text is escaped: the characters <, & and > come out as entities.
			Assert.Equal("1&lt;2 &amp;&gt;", Typed(false, RichFontSize.Normal, none, "1<2 &>"));
			// text set as a whole, then a style for what is typed next
			Assert.Equal("ab<b>c</b>", Edited((rtb, tb) => { rtb.Text = "ab"; rtb.Bold = true; tb.SelectedText = "c"; }));
			// a selected character replaced by one typed
			Assert.Equal("xb", Edited((rtb, tb) => { tb.SelectedText = "ab"; tb.Select(0, 1); tb.SelectedText = "x"; }));
			// the caret moved onto a bold character takes its style; changing it leaves that character bold
			Assert.Equal("<b>a</b>b", Edited((rtb, tb) =>
			{
				rtb.Bold = true;
				tb.SelectedText = "a";
				rtb.Bold = false;
				tb.SelectedText = "b";
				Ui.Call(rtb, "text_box_GotFocus", null, null);
				// Moves the caret from the end back to the start, with a tick at each position;
				// ending on the bold "a" makes Bold read true.
				foreach (int caret in new[] { 2, 1, 0 })
				{
					tb.SelectionStart = caret;
					Ui.Call(rtb, "flasher_Tick", null, null);
				}
				Ui.Call(rtb, "text_box_LostFocus", null, null);
				Assert.True(rtb.Bold);
				// This changes only the style for what is typed next; the Html keeps "a" bold.
				rtb.Bold = false;
			}));
		}

		[Theory]
		[InlineData(RichFontSize.Small, "Black")]
		[InlineData(RichFontSize.Normal, "Red")]
		[InlineData(RichFontSize.Large, "Green")]
		[InlineData(RichFontSize.Large, "Blue")]
		public void FontFormGivesBackTheSizeAndColourShownAndTakesNoTypedEntry(RichFontSize size, string colour)
		{
			// The flags ask for bold and underline without italic, and the combos start on the
			// given size and colour.
			FontSelectForm f = new FontSelectForm(true, false, true, size, Color.FromName(colour));
			Ui.OnDialog<FontSelectForm>(x =>
			{
				// a typed entry selects no item, which OK would read as Blue
				foreach (string c in new[] { "colorCombo", "sizeCombo" })
					Assert.Equal(ComboBoxStyle.DropDownList, (Ui.Get(x, c) as ComboBox).DropDownStyle);
				// OK is pressed with nothing changed, so each value must come back just as it was
				// passed in.
				Ui.Call(x, "okMenu_Click", null, null);
			});
			f.ShowDialog();
			Assert.Equal(size, f.size);
			Assert.Equal(Color.FromName(colour).ToArgb(), f.color.ToArgb());
			Assert.True(f.bold && !f.italic && f.underline);
		}

		[Fact]
		public void CertCacheSavesAndLoadsItsKeys()
		{
			// GetTempFileName creates an empty file; the finally deletes it even when an assert
			// fails.
			string path = Path.GetTempFileName();
			try
			{
				CertCache c = new CertCache();
				PublicKeyCert k = new PublicKeyCert();
				k.ModDate = new DateTime(2004, 5, 6, 7, 8, 9);
				k.XmlDef = "<RSAKeyValue><Modulus>AQAB</Modulus></RSAKeyValue>";
				c["bob"] = k;
				c.SaveTo(path);
				CertCache back = new CertCache();
				back.LoadFrom(path);
				Assert.Equal(k.ModDate, back["bob"].ModDate);
				Assert.Equal(k.XmlDef, back["bob"].XmlDef);

				// With the file gone, LoadFrom leaves the cache empty and does not throw.
				File.Delete(path);
				back = new CertCache();
				back.LoadFrom(path);
				Assert.Empty(back);
				// Well-formed XML that lacks the expected content must raise FormatException.
				File.WriteAllText(path, "<doc><key/></doc>");
				Assert.Throws<FormatException>(() => back.LoadFrom(path));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ForwardedPageLeavesOutItsTitleAndKeepsTheImageSource()
		{
			Page p = new Page(null);
			// The children are title, the text "Body " and the img, so index 2 is the image.
			p.ParseInner("<title>T</title>Body <img src=\"pic.jpg\"><br>end of page  ", new Hashtable());
			(p.ChildNodes[2] as ImgNode).Attributes["src"].Value = "file:///cache/pic.jpg";
			p.PreviewAction = "popup";
			StringBuilder fwd = new StringBuilder(), all = new StringBuilder();
			// Forward drops the title and writes the original src, while Normal writes the changed
			// value; both put the meta first, write br as "<br/>" and keep the trailing spaces.
			p.SaveTo(fwd, HtmlFilter.Forward);
			p.SaveTo(all, HtmlFilter.Normal);
			Assert.Equal("<meta previews=popup>Body <img src=\"pic.jpg\"><br/>end of page  ", fwd.ToString());
			Assert.Equal("<meta previews=popup><title>T</title>Body <img src=\"file:///cache/pic.jpg\"><br/>end of page  ", all.ToString());
		}

		[Fact]
		public void TextNodesParseAndRenderOnTheirLines()
		{
			Section s = new Section(null);
			// Parses into text, br, text; the text node has a null Name and keeps its entities
			// escaped.
			s.ParseInner("a &lt;b&gt;<br>second line  ", new Hashtable());
			HtmlNode text = s.ChildNodes[0] as HtmlNode;
			Assert.Equal(new string[] { null, "br", null }, new[] { text.Name, (s.ChildNodes[1] as HtmlNode).Name, (s.ChildNodes[2] as HtmlNode).Name });
			Assert.Equal("a &lt;b&gt;", text.InnerHtml);
			using (Bitmap b = new Bitmap(200, 60))
			using (Graphics g = Graphics.FromImage(b))
			using (Font f = new Font(FontFamily.GenericSansSerif, 10))
			{
				g.Clear(Color.White);
				Size one = text.CalcSize(200, 60, g, f);
				Size all = s.CalcSize(200, 60, g, f);
				// Two lines must need at least twice the height of the first line alone.
				Assert.True(all.Height >= 2 * one.Height);
				s.Resize(200, 60, g, f);
				s.Render(g, new Point(0, 0), Color.Black, f);
				// Reports whether any pixel in rows y0 to y1 has red below 128, that is, dark ink
				// on the white background.
				Func<int, int, bool> inked = (y0, y1) =>
				{
					for (int y = y0; y < y1; y++)
						for (int x = 0; x < 200; x++)
							if (b.GetPixel(x, y).R < 128)
								return true;
					return false;
				};
				// Ink in the first line's band and in the band below it shows both lines were
				// drawn.
				Assert.True(inked(0, one.Height));
				Assert.True(inked(one.Height, all.Height));
			}
		}
	}
}
