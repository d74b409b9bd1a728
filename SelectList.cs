using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using Size=System.Drawing.Size;
using Rectangle=System.Drawing.Rectangle;
using Point=System.Drawing.Point;
using Color=System.Drawing.Color;
using RectangleF=System.Drawing.RectangleF;
using PointF=System.Drawing.PointF;
using SizeF=System.Drawing.SizeF;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace Viewer {
	/// <summary>
	/// SelectList provides a text editor that displays possible selections
	/// from a Section container.
	/// </summary>
	public class SelectList: ListView {
		private Container components = null;
		private ArrayList contents = new ArrayList();

		public SelectList() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// One 160-pixel column with no header makes the view a plain list.
			ColumnHeader col = new ColumnHeader();
			col.Width = 160;
			Columns.Add(col);
			HeaderStyle = ColumnHeaderStyle.None;
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// CurrSel accesses the index of the currently selected item in the
		/// list.  Remains at -1 if no item is selected, as when the list is
		/// empty.
		/// </summary>
		public int CurrSel {
			get {
				if (SelectedIndices.Count < 1) {
					return -1;
				}
				return SelectedIndices[0];
			}
			set {
				// Out-of-range values are ignored rather than thrown.
				if (value < 0 || value >= Items.Count) {
					return;
				}
				EnsureVisible(value);
				// Clears the previous selection so only one item stays selected.
				if (SelectedIndices.Count > 0) {
					Items[SelectedIndices[0]].Selected = false;
				}
				Items[value].Selected = true;
			}
		}

		/// <summary>
		/// ClearList invalidates the contents by clearing the backing
		/// ArrayList.
		/// </summary>
		public void ClearList()
		{
			// Only the backing list is cleared; shown rows remain until the next ShowList.
			contents.Clear();
		}

		bool CaselessPrefixMatch(string val, string txt) {
			// Case-insensitive. A value shorter than txt never matches, and an empty txt matches
			// everything.
			return val.Length >= txt.Length 
				? String.Compare(val.Substring(0, txt.Length), txt,
						 true) == 0
				: false;
		}

		/// <summary>
		/// ContainsLeadText will return true if the indicated text appears in
		/// the list as a selectable item.
		/// </summary>
		public bool ContainsLeadText(string txt)
		{
			// contents is kept sorted with this comparer, so the search yields an exact hit or the
			// first larger entry, and only that entry is tested. Example: with "alpha" and "beta",
			// "be" lands on "beta".
			int idx = contents.BinarySearch(0, contents.Count, txt, 
							new CaseInsensitiveComparer());
			if (idx < 0) {
				idx = ~idx;
				if (idx >= contents.Count) {
					return false;
				}
			}
			string val = contents[idx] as string;
			return CaselessPrefixMatch(val, txt);
		}

		/// <summary>
		/// ListImport updates the backing ArrayList of the control with
		/// new values, keeping it sorted.
		/// </summary>
		public void ListImport(Section sect) 
		{
			CaseInsensitiveComparer ci_comp = new CaseInsensitiveComparer();
			HtmlNodeCollection items = sect.SelectNodes("//li");
			foreach (HtmlNode n in items) {
				string val = n.InnerHtml;
				int idx = contents.BinarySearch(0, contents.Count,
								val, ci_comp);
				if (idx < 0) {
					// Duplicates are kept; an equal value goes in at the position the search
					// found.
					idx = ~idx;
				}
				if (idx >= contents.Count) {
					contents.Add(val);
				} else {
					contents.Insert(idx, val);
				}
			}
		}

		/// <summary>
		/// ShowList updates the UI contents so that all rows whose 1st column
		/// begins with the indicated prefix are shown and all other rows are
		/// hidden.
		/// </summary>
		public void ShowList(string prefix)
		{
			CaseInsensitiveComparer aComp = new CaseInsensitiveComparer();
			int idx = contents.BinarySearch(0, contents.Count, prefix, 
					aComp);
			if (idx < 0) {
				idx = ~idx;
			}
			// An exact hit can land anywhere in a run of equal entries, so step back to the first
			// matching one.
			while (idx > 0
			       && CaselessPrefixMatch(contents[idx - 1] as string,
						      prefix)) {
				idx--;
			}

			// Batches the rebuild into one redraw; an empty prefix shows every entry.
			BeginUpdate();
			Items.Clear();
			while (idx < contents.Count && CaselessPrefixMatch(
					(string)contents[idx], prefix)) {
				string val = (string)contents[idx];
				Items.Add(new ListViewItem(val));
				
				idx++;
			}
			EndUpdate();
		}
	}
}
