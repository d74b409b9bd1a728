using System;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;
using System.Collections;
using System.Threading;

using OpenNETCF.Windows.Forms;
using System.Drawing;

namespace Viewer {
    // This class extends the WebBrowser class to allow for dynamically
    // generated images and keeps track of the current page contents
    // for navigation.
    public class MyBrowser : OpenNETCF.Windows.Forms.WebBrowser, OpenNETCF.Windows.Forms.IMessageFilter {
        public const char DownAscChar = '|'; // asciicode not available on device

        // Window messages
        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_CHAR = 0x0102;
        const int WM_HOTKEY = 0x0312;
        const int EM_SETINPUTMODE = 0x00DE;
        /// <summary>
        /// Bit set in a WM_HOTKEY lParam when the key is released.
        /// </summary>
        const int MOD_KEYUP = 0x1000;

        // Event handlers
        PageChangedHandler page_changed;
        LinkNavigatedHandler link_nav;

        /// <summary>
        /// Back history. The current page is never on it, and its depth is CurrStep.
        /// </summary>
        Stack back_pages = new Stack();
        Page curr_page = null;
        OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs last_args;
        IntPtr last_text_handle = IntPtr.Zero;
        IntPtr win_handle = IntPtr.Zero;

        TextBox text_input;
        RichTextBox rich_input;
        PictureBox secure_box;
        SelectList select_list;

        int orig_height, orig_width;

        bool test_key = false;
        string curr_link_url = "";
        /// <summary>
        /// Tick of the last Navigating event that was let through. A repeat within 100 ms is
        /// dropped.
        /// </summary>
        int last_tick = 0;

        /// <summary>
        /// Whether a Return is held, and whether its first press went to the text input. A held
        /// key repeats its press, so only the first one counts.
        /// </summary>
        bool return_held = false, return_to_input = false;

        /// <summary>
        /// Appended after every page so JumpToEnd has an "end" anchor to scroll to.
        /// </summary>
        const string end_tags = "<a name=end/>";

        // Ad height - use when embedding an advertisement.
        const int AdHeight = 0;

        
        public MyBrowser (TextBox tb, RichTextBox rtb, PictureBox sb, SelectList sl) {
            text_input = tb;
            rich_input = rtb;
            secure_box = sb;
            select_list = sl;
        }

        // *************************************************************
        // Event handling
        // *************************************************************
        public event PageChangedHandler PageChanged {
            add {
                this.page_changed += value;
            }
            remove {
                this.page_changed -= value;
            }
        }
        public event LinkNavigatedHandler LinkNavEvent {
            add {
                this.link_nav += value;
            }
            remove {
                this.link_nav -= value;
            }
        }
        
        /// <summary>
        /// True when the current page has a PreviewAction. Arrow keys then select links instead of
        /// following them.
        /// </summary>
        public bool LinkNavOn {
            get {
                Page p = CurrPage;
                return (p != null) ? p.PreviewAction != null : false;
            }
        }

        // Filter messages, particularly to enable the [Enter] key to complete text input and
        // also to disable the browser's submit button behavior
        public bool PreFilterMessage (ref Microsoft.WindowsCE.Forms.Message m) {
            if ((int)m.WParam == (char)Keys.Return && (m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP)) {
                if (m.Msg == WM_KEYDOWN && !return_held)
                    return_to_input = this.TextInputEnabled;
                return_held = m.Msg == WM_KEYDOWN;
            }

            // Text fields are "hot"
            if (this.TextInputEnabled) {
                int wParam = (int)m.WParam;

                // Because the browser typically calls the DefWndProc of a message to seek how its classed,
                // we must snuff out an Enter or Return down/char such that it doesn't appear to be consumed
                // since we'll wind up with a call to submit the (blank) form.
                if (m.Msg == WM_KEYDOWN || m.Msg == WM_CHAR) {
                    if (wParam == (char)Keys.Return) {
                        return true;
                    }
                }

                // Use an Enter key release to finish text input, when its press went to the text input
                if (m.Msg == WM_KEYUP && wParam == (char)Keys.Return) {
                    if (return_to_input)
                        this.OnKeyPress(new KeyPressEventArgs('\n'));
                    return true;
                }

                // OpenNETCF bug prevents you from using a Down Arrow on the soft keyboard to make
                // a selection from a Combo Box, so we have to generate that by hand
                if (select_list.Visible && m.Msg == WM_KEYDOWN) {
                    // Up stops at the first entry. Down from no selection (a negative index) goes
                    // to the first entry.
                    int i = select_list.CurrSel;

                    if (wParam == (int)Keys.Up) {
                        if (i > 0)
                            select_list.CurrSel = i-1;
                        return true;
                    } else if (wParam == (int)Keys.Down) {
                        if (i < 0)
                            select_list.CurrSel = 0;
                        else
                            select_list.CurrSel = i+1;
                        return true;
                    }
                }
            }

            // The browser remains fully active when text input is NOT enabled so that Link Selection
            // highlighting can be used.
            if (this.Enabled) {
                bool capture_key;
                Point p = new Point();
                // A nonzero result means a caret exists, which is taken to mean a text field on
                // the page has focus.
                capture_key = GetCaretPos(ref p) == 0 ? false : true;
                
                if (!capture_key)
                    last_text_handle = IntPtr.Zero;
                
                // Back key handling while a text field has the caret
                if (m.Msg == WM_HOTKEY && last_text_handle != IntPtr.Zero) {
                    int hotkey = (int)m.WParam;

                    if (hotkey == 2 || hotkey == (int)Keys.Escape) {
                        // Backspace is posted to the remembered field only on release, but both
                        // press and release are consumed.
                        if (((int)m.LParam & MOD_KEYUP) != 0) {
                            OpenNETCF.Win32.Win32Window.PostMessage (last_text_handle, WM_CHAR, (IntPtr)(int)Keys.Back, IntPtr.Zero);
                        }
                        // Same deal here, don't allow default key control
                        return true;
                    }
                }

                // Key up handlers
                if (m.Msg == WM_KEYUP) {
                    if (capture_key) {
                        // Remembered so the Back hotkey can later send Backspace to this field.
                        this.last_text_handle = m.HWnd;
                        OpenNETCF.Win32.Win32Window.SendMessage (last_text_handle, EM_SETINPUTMODE, 0, 1);
                    }
                    else {
                        win_handle = m.HWnd; // get a root handle to the window once caret is on a link
                    }

                    int wParam = (int)m.WParam;

                    // Prevent screen IME input from scrolling, when possible
                    if (capture_key) {
                        if (wParam == (int)Keys.Down || wParam == (int)Keys.Up) {
                            // The key goes back to the browser and is consumed.
                            base.Focus();
                            return true;
                        }
                    }
                    // Generate keypress events by hand (use virtual key in place of ASCII codes)            
                    else if (LinkNavOn) {
                        if (wParam == (int)Keys.Left || wParam == (int)Keys.Right ||
                            wParam == (int)Keys.Down || wParam == (int)Keys.Up) {
                            // An arrow release becomes a synthetic Return. Because test_key is
                            // set, OnNavigating only reports the highlighted link through
                            // LinkNavEvent and does not navigate.
                            test_key = true;
                            OpenNETCF.Win32.Win32Window.PostMessage (win_handle, WM_KEYDOWN, (IntPtr)(int)Keys.Return, IntPtr.Zero);
                            OpenNETCF.Win32.Win32Window.PostMessage (win_handle, WM_KEYUP, (IntPtr)(int)Keys.Return, IntPtr.Zero);
                        }
                    }
                
                    // Every key release on the page becomes a KeyPress, arrows included: digits
                    // give '0' to '9', F8/F9 give '*'/'#', Down gives DownAscChar, and any other
                    // key gives a space. For example, Keys.D7 gives '7'.
                    char c;
                    if (wParam >= (int)Keys.D0 && wParam <= (int)Keys.D9) {
                        c = (char)('0' + (wParam - (int)Keys.D0));
                    }
                    else if (wParam == (int)Keys.F8) {
                        c = '*'; // '*' key on the phone keypad
                    } 
                    else if (wParam == (int)Keys.F9) {
                        c = '#'; // '#' key on the phone keypad
                    }
                    else if (wParam == (int)Keys.Down) {
                        c = DownAscChar;
                    }
                    else {
                        c = ' ';
                    }
                    this.OnKeyPress (new KeyPressEventArgs(c));
                }
            }
            // Messages not consumed above pass on to normal handling.
            return false;
        }

        [ DllImport("coredll.dll") ]
        static extern int GetCaretPos(ref Point pos);

        // *************************************************************
        // WebBrowser methods overriden
        // *************************************************************
        protected override void OnNavigating (OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs e) {
            // Only an event 1 to 99 ms after the last one is dropped. A difference of zero, or a
            // negative one after TickCount wraps, passes.
            int elapsed = Environment.TickCount - last_tick;
            // prevent double-event firing
            if (elapsed > 0 && elapsed < 100) {
                return;
            }
            // Stamped before the test_key check, so a link report also opens the 100 ms window.
            last_tick = Environment.TickCount;

            if (test_key) {
                if (this.curr_link_url != e.Url) {
                    this.curr_link_url = e.Url;
                    // just update data, hopefully prevents erratic behavior
                    if (link_nav != null) {
                            link_nav(this.curr_link_url);
                    }
                }
                test_key = false;
                return;
            }

            // Real navigation is deferred through the thread pool and Invoke, so base.OnNavigating
            // runs later on the UI thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.LinkSelected), e);
        }

        // Since the base browser object eventually calls the browser's navigate function,
        // we must override it here.
        void LinkSelected (object e) {
            last_args = e as OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs;
            this.Invoke(new EventHandler (this.LinkSelectedHandler));
        }

        void LinkSelectedHandler (object sender, EventArgs e) {
            base.OnNavigating(last_args);
        }
        
        protected override void OnImage (OpenNETCF.Windows.Forms.WebBrowserNavigatingEventArgs e) {
            // custom images can be handled here
        }


        public void Flush() {
            // The end anchor follows the page HTML. EndOfSource must come after both text and
            // style.
            base.AddText (CurrPageHtml + end_tags);
            base.AddStyle ("table.bar{color:white; font-size:smaller; background-color:green;} "+
                           "input.bar{background-color:Lime; font-size:smaller;} "+
                           "a.bar {color:white;} "+
                           "table.ad{background-color:#D4D4D4; width:100%; font-size:xx-small}" +
                           " tr.ad{color:green}");
            
            // Signal end of source before an actual Navigate is performed
            base.EndOfSource();
        }

        public bool IsEmpty {
            get {
                if (curr_page == null)
                    return true;
                return !curr_page.HasChildNodes;
            }
        }
        public string CurrPageHtml {
            get {
                if (curr_page == null)
                    return null;
                return curr_page.OuterHtml;
            }
        }

        public Page CurrPage {
            get {
                return curr_page;
            }
            // Null is rejected. Setting the page flushes it and raises PageChanged without
            // touching the back history.
            set {
                if (value == null)
                    throw new ArgumentNullException();

                curr_page = value;
                Flush(); // push to the browser
                if (page_changed != null) {
                    page_changed();
                }
            }
        }

        public bool TextInputEnabled {
            get {
                return text_input.Enabled || rich_input.IsEnabled;
            }
        }

        // This is enabled when using input to follow a contextual anchor (i.e. jump to a link)
        public void EnableTextInput (BrowserTextPos pos, bool secure) {
            if (pos == BrowserTextPos.Bottom) {
                // The browser shrinks by the rich box's height, and the box fills the freed strip.
                // For example, orig_height 260 and a 40-high box give a browser of 220 and a box
                // Top of 220.
                int new_height = orig_height-rich_input.Height;

                if (base.Height != new_height)
                    base.Height = new_height;
                rich_input.Top = new_height;
                rich_input.Show();
            }
            // This option is as-is from before, the text area is fixed at a spot on the screen just for building input
            else if (pos == BrowserTextPos.FixedSelect) {
                this.text_input.Enabled = true;
                this.text_input.Top = orig_height/3;
                this.text_input.Width = orig_width;
                this.text_input.Visible = true;
                this.select_list.Top = text_input.Top + text_input.Height;
                // The list fills the space from under the text box down to orig_height.
                this.select_list.Height = this.orig_height - select_list.Top;
                this.select_list.Visible = true;
            }
            else {
                text_input.Enabled = true;

                int used_height = orig_height;
                // The browser shrinks only when its content is taller than the space above the
                // box; otherwise the box overlaps its bottom. With orig_height 260, a 24-high box
                // and AdHeight 0, the box Top is 236 either way, and the browser is 236 or 260
                // high.
                if (base.LayoutHeight > (orig_height-AdHeight-text_input.Height)) {
                    used_height = orig_height-AdHeight-text_input.Height;
                }

                if (base.Height != used_height)
                    base.Height = used_height;

                if (used_height < orig_height)
                    text_input.Top = used_height;
                else // relative positioning ~ heading at bottom-ish
                    text_input.Top = used_height-text_input.Height;

                // While this isn't perfect, we don't allow "secure" keypads to display multiple call-ins on a single page
                if (secure) { // use secure keypad mode
                    text_input.BackColor = Color.LightSalmon;
                    // In secure mode the box is narrowed by secure_box's width, and secure_box
                    // sits to its right on the same row.
                    text_input.Width = this.orig_width - secure_box.Width;

                    secure_box.Top = text_input.Top;
                    secure_box.Left = text_input.Width;

                    secure_box.Enabled = true;
                }
                else {
                    text_input.BackColor = SystemColors.Control;
                    text_input.Width = this.orig_width;
                }
            }

            // With the browser disabled, PreFilterMessage skips its link and keypad handling.
            this.Enabled = false;
            EnsureLineBreak();
        }
        
        public void DisableRichCover() {
            rich_input.Enabled = false; // un-fix the z-layer
        }

        public void EnsureLineBreak() {
            // The next line of a real-time chat starts on a line of its own.
            if (curr_page == null || !curr_page.HasChildNodes)
                return;
            if ((curr_page.ChildNodes[curr_page.ChildNodes.Count - 1] as HtmlNode).Name != "br") {
                HtmlNode br = new HtmlNode ();
                br.Name = "br";
                curr_page.AppendChild (br);
            }
        }

        // This is enabled when we're viewing an embedded image and just using the
        // browser control's click handler to move from image-to-image
        public void DisableTextInput() {
            this.select_list.Visible = false;
            this.select_list.Enabled = false;
            this.text_input.Visible = false;
            this.text_input.Enabled = false;
            rich_input.Hide();
            secure_box.Visible = false;
            secure_box.Enabled = false;
            this.Enabled = true;
            RestoreHeight();
        }

        public void RestoreHeight() {
            if (this.Height != orig_height)
                this.Height = orig_height;
        }

        // This is called when trying to leave an Input Response via clicking a link embedded in a
        // number input, so that we can catch any bad values and prompt a popup, rather than
        // allowing the user to disable any text input
        public void TestTextFormat() {
            // CurrPage and its CurrResp must be non-null. Failures are thrown as FormatException
            // with a message meant for the user.
            RespType r = CurrPage.CurrResp;

            if (r.type == "num") {
                try {
                    // Only whether the text parses is checked; the value itself is thrown away.
                    float.Parse (this.text_input.Text);
                }
                catch (FormatException) {
                    throw new FormatException ("Not a valid number!");
                }
            }
            else if (r.type == "textselect") {
                if (select_list.CurrSel < 0)
                    throw new FormatException ("You must select an item from the list");
            }
        }


        // Browser Navigation

        public int CurrStep {
            get {
                return back_pages.Count;
            }
        }

        // Pass null to make a new page
        public Page NewPage (Page p) {
            // The page is switched without a Flush, so nothing reaches the browser until a later
            // Flush.
            if (curr_page != null)
                back_pages.Push (curr_page);

            curr_page = p;
            if (page_changed != null) {
                page_changed();
            }
            return p;
        }

        public Page NewPage () {
            return NewPage(new Page(null));
        }

        // Checks to see if the backstack is non-empty
        public bool CanGoBack {
            get {
                return back_pages.Count > 0;
            }
        }
        
        // Returns true if the operation succeeds, false otherwise.
        public bool GoBack () {
            if (!CanGoBack)
                return false;

            // Undo all of the input state when going back
            this.DisableTextInput();
            // Text typed on the page being left is discarded.
            text_input.Text = "";
            base.Focus ();

            // Mapping this frame back will flush the content back
            // to the browser, the same way a Navigate() command would
            curr_page = back_pages.Pop() as Page;
            Flush();
            if (page_changed != null) {
                page_changed();
            }
            return true;
        }

        public void JumpToEnd() {
            base.JumpToAnchor("end");
            
            // Text field auto-repositioning
            if (this.text_input.Enabled) {
                // While the select list is showing, the text box keeps its fixed position.
                if (!select_list.Visible)
                    DoTextRepos(text_input);
                text_input.Visible = true;
                text_input.Focus();
                return;
            }
            else if (rich_input.IsEnabled) {
                DoTextRepos(rich_input);
                rich_input.Focus();
            }
        }

        private void DoTextRepos(Control ctl) {
            // The control moves only if it overlaps the browser. It goes just below the content
            // when the content is shorter than the browser, otherwise to the browser's bottom.
            if (ctl.Top < base.Bottom) {
                int h = base.LayoutHeight;

                if (h < base.Height) {
                    ctl.Top = h;
                }
                else {
                    ctl.Top = base.Height-ctl.Height;
                }
                if (secure_box.Enabled) {
                    secure_box.Top = ctl.Top;
                    secure_box.Visible = true;
                }
            }
        }

        // Reset
        public new void Clear() {
            // Clear drops the history and the page. ClearPage keeps both but empties the page's
            // children and response.
            back_pages = new Stack();
            curr_page = null;
            base.Clear(); // remove the displayed content
        }

        // Clear the response from the page
        public void ClearPage() {
            if (curr_page == null)
                return;
            
            curr_page.ChildNodes.Clear(); // remove the XML children
            curr_page.CurrResp = null;
            
            base.Clear();
        }

        public void Initialize() {
            // Must run once the control has its final size, because every later layout uses the
            // height and width captured here. InitSize can replace the height.
            ApplicationEx.AddMessageFilter(this);
  
            orig_height = this.Height;
            orig_width = this.Width;
        }

        public void InitSize (int height) {
            orig_height = height;
        }
    }
}
