/*
 * Hosts the one in-place editor a PageView lays over a report cell. Based on the cell's FieldInfo
 * it shows a text box, an Infragistics date editor, or a text box with a dictionary button, and it
 * filters keystrokes for numeric types. Info must be set first, because SetControlInfo picks the
 * visible child and its key handlers. The Value setter then stages text in _EditValue, and
 * SetFocus loads it, sizes the control and selects the text. While the user edits, TextChanged
 * grows the control and, for memo fields, pushes data through PView.SetData and may rebuild the
 * report. CheckValue validates and normalizes the text before Value reads it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Globalization;
using MELVILIA.Report.Info;
using MELVILIA.Common.Interface;
using MELVILIA.Config;
using MELVILIA.Report.VB6Controls;
using MELVILIA.Common;
using Infragistics.Win.UltraWinEditors;

namespace MELVILIA.Report.Control
{
    /// <summary>
    /// Must be a direct child of a PageView. PView, RView and most members reach the page and
    /// report through Parent, so Info, SetFocus, the key handlers and CheckValue need that parent.
    /// </summary>
    public class InputControl : UserControl
    {
        public InputControl()
        {
            InitializeComponent();
        }

        #region Private members

        /// <summary>
        /// Null when Parent is not a PageView. Callers below dereference it directly.
        /// </summary>
        private PageView PView
        {
            get
            {
                return Parent as PageView;
            }
        }

        /// <summary>
        /// Reached through the PageView, so it has the same parent requirement as PView.
        /// </summary>
        private ReportView RView
        {
            get
            {
                return PView.View;
            }
        }

        /// <summary>
        /// Set by SetFocus when loading the text made the multiline editor noticeably taller than
        /// it was. Read through NeedRebuildReport.
        /// </summary>
        private bool _NeedRebuild;
        /// <summary>
        /// Height of the control when SetFocus started. TextChanged only resizes above it, and
        /// SetFocus restores it if the control ended up smaller.
        /// </summary>
        private int _MinCntrlHeight;
        /// <summary>
        /// Text staged by the Value setter. SetFocus copies it into edit, so the editor shows
        /// nothing new until SetFocus runs.
        /// </summary>
        private string _EditValue;
        /// <summary>
        /// Zero-based index of the last text line found by SetFocus. It sets the dictionary button
        /// width and the rebuild threshold.
        /// </summary>
        private int _BeginEditLines;
        /// <summary>
        /// Value chosen from the dictionary by btDic_Click or found by the lookup in CheckValue.
        /// While it is non-null, Value returns it instead of wrapping the edit text in XML.
        /// </summary>
        private string _DictValue;
        private FieldInfo _FieldInfo;
        private StringFormat _Format = new StringFormat();
        /// <summary>
        /// Parsed date, kept only when its year is within the field's limits. Otherwise it is null,
        /// and Value then returns an empty string.
        /// </summary>
        private DateTime? _DateValue;
        /// <summary>
        /// Reentrancy guard for the memo path in edit_TextChanged. While it is set, SetFocus also
        /// leaves the caret and selection alone.
        /// </summary>
        private bool _RebuildEditLock;

        /// <summary>
        /// Value as last assigned through the Value setter (not for dates). CheckValue compares
        /// against it to reset HasChanged and to skip the dictionary lookup when the text is
        /// unchanged.
        /// </summary>
        internal string PrevValue { get; set; }

        public bool HasChanged { get; internal set; }

        /// <summary>
        /// Escapes the five XML special characters for the dictionary-value attribute. The
        /// ampersand goes first; otherwise the "&amp;" inside entities made by later replacements
        /// would be escaped again. Example: A&lt;B becomes A&amp;lt;B.
        /// </summary>
        private string RemoveSpecXmlChar(string text)
        {
            return text.Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&apos;");
        }

        /// <summary>
        /// Scales the font by the report zoom, then subtracts 5% of the original size. Example:
        /// size 10 at zoom 1.5 gives 15 - 0.5 = 14.5.
        /// </summary>
        private Font NewFontSize(Font current_font)
        {
            decimal koef = PView.Report.ReportZoom;
            float size = current_font.Size;
            return new Font(current_font.FontFamily, size * (float)koef - 0.05f * size, current_font.Style, current_font.Unit);
        }

        /// <summary>
        /// Установить свойства контрола из полей БД
        /// </summary>
        private void SetControlInfo()
        {
            // Every child starts hidden, and one is made visible below according to FieldType. A
            // null Info or FieldType leaves all three hidden.
            this.BorderStyle = BorderStyle.None;
            maskedDate.Visible = false;
            edit.Visible = false;
            btDic.Visible = false;
            if (_FieldInfo == null)
                return;

            // Removing with a new delegate detaches the same handler method. This way, repeated
            // Info assignments do not stack keystroke filters or mouse handlers.
            edit.KeyPress -= new KeyPressEventHandler(int_KeyPress);
            edit.KeyPress -= new KeyPressEventHandler(float_KeyPress);
            edit.KeyPress -= new KeyPressEventHandler(checkBox_KeyPress);
            edit.MouseDown -= new MouseEventHandler(edit_MouseDown);
            edit.MouseClick -= new MouseEventHandler(edit_MouseClick);

            // Clears any earlier date. This raises maskedDate_TextChanged, which resets _DateValue
            // and marks HasChanged; SetFocus later resets HasChanged.
            maskedDate.Text = "";

            if (this.Info.FieldType == null)
                return;

            edit.Cursor = Cursors.Default;

            // The comparison ignores case. A type not listed here leaves every child hidden.
            switch (this.Info.FieldType.ToLower())
            {
                case "string":
                    edit.Visible = true;
                    edit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    break;
                case "int":
                case "long":
                    edit.KeyPress += new KeyPressEventHandler(int_KeyPress);
                    edit.Visible = true;
                    edit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    break;
                case "float":
                    edit.Visible = true;
                    edit.KeyPress += new KeyPressEventHandler(float_KeyPress);
                    edit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    break;
                // The drop-down calendar button appears only when the field asks for a calendar.
                case "date":
                    maskedDate.Visible = true;
                    if (this.Info.Calendar)
                        maskedDate.DropDownButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.Always;
                    else
                        maskedDate.DropDownButtonDisplayStyle = Infragistics.Win.ButtonDisplayStyle.Never;
                    break;
                case "vbdictionary":
                    edit.Visible = true;
                    // A dictionary listed in DontShowSprList gets no button, and the text box
                    // spans the full width.
                    if (RView.DontShowSprList != null && RView.DontShowSprList.Contains(this.Info.Dictionary)) //Если добавлен в список не показывать, то не показывать
                        edit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                    else
                    {
                        // The button follows edit.ReadOnly as it stands at this moment. The
                        // ReadOnly setter does not touch btDic, so ReadOnly must be assigned
                        // before Info for the button to match.
                        btDic.Visible = !edit.ReadOnly;
                        // The editor is not anchored right, so the button can sit at its right
                        // edge once SetFocus widens the control.
                        edit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
                    }
                    break;
            }
            // Check-box fields drop the numeric filters added above. A key press or mouse down
            // toggles the text between empty and ChkPrint, with a border and a hand cursor as
            // cues.
            if (this.Info.IsCheckBoxType != null)
                if (this.Info.IsCheckBoxType.Value)
                {
                    edit.KeyPress -= new KeyPressEventHandler(int_KeyPress);
                    edit.KeyPress -= new KeyPressEventHandler(float_KeyPress);
                    edit.KeyPress += new KeyPressEventHandler(checkBox_KeyPress);
                    edit.MouseDown += new MouseEventHandler(edit_MouseDown);
                    this.BorderStyle = BorderStyle.FixedSingle;
                    edit.Cursor = Cursors.Hand;
                }
            // Added once per configuration after the earlier removal, so clicks are forwarded
            // exactly once.
            edit.MouseClick += new MouseEventHandler(edit_MouseClick);
        }

        private void edit_MouseClick(object sender, MouseEventArgs e)
        {
            // Raises the control's own MouseClick so that handlers attached to InputControl see
            // clicks made inside the editor.
            OnMouseClick(e);
        }

        private void edit_MouseDown(object sender, MouseEventArgs e)
        {
            SetCheckBoxValue();
        }

        private void checkBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            SetCheckBoxValue();
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing on a read-only field. Otherwise any text becomes empty and empty text
        /// becomes ChkPrint, which Value then reports as "1" or "0".
        /// </summary>
        private void SetCheckBoxValue()
        {
            if(edit.ReadOnly)
                return;
            if (edit.TextLength > 0)
                edit.Text = "";
            else
                edit.Text = _FieldInfo.ChkPrint;
            edit.SelectAll();
        }

        /// <summary>
        /// Accepts digits, backspace (char 8) and a minus sign. Every other key is marked handled,
        /// which discards it.
        /// </summary>
        private void int_KeyPress(object sender, KeyPressEventArgs e)
        {
            #region Validation
            String ok = "0123456789" + (char)8;
            if (ok.IndexOf(e.KeyChar) < 0)
            {
                if (e.KeyChar != '-')
                {
                    e.Handled = true;
                    return;
                }
            }

            if (e.KeyChar == '-')
            {
                // A second minus is refused. The field's EnableNegative, when set, overrides the
                // report-wide AllowNegativeValue.
                if (edit.Text.Contains("-") || (_FieldInfo.EnableNegative != null? !(bool)_FieldInfo.EnableNegative : !RView.AllowNegativeValue))
                {
                    e.Handled = true;
                    return;
                }

                // A minus is only accepted with the caret at position 0, so it can only lead the
                // number.
                if (edit.SelectionStart > 0)
                {
                    e.Handled = true;
                    return;
                }
            }

            string fieldType = this.Info.FieldType.ToLower();
            // The cap counts current text including any minus and ignores selected text the key
            // would replace. Example: with "1234567890" (10 characters), the next digit is refused
            // for int; long allows 19.
            if (e.KeyChar != 8 && fieldType == "int" && (edit.Text.Length + 1) > 10)
            {
                e.Handled = true;
                return;
            }

            if (e.KeyChar != 8 && fieldType == "long" && (edit.Text.Length + 1) > 19)
            {
                e.Handled = true;
                return;
            }
            #endregion
        }

        /// <summary>
        /// Accepts digits, backspace, minus and one decimal separator. Typed ',' or '.' is
        /// rewritten to the current culture's separator, so '.' in a culture using ',' inserts ','.
        /// </summary>
        private void float_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only the first character of the culture separator is used.
            char NumberDecimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0];
            if (e.KeyChar == ',' || e.KeyChar == '.')
                e.KeyChar = NumberDecimalSeparator;
            #region Validation
            String ok = "0123456789";
            if (ok.IndexOf(e.KeyChar) < 0)
            {
                if (e.KeyChar != '-' && e.KeyChar != (Char)8 && e.KeyChar != NumberDecimalSeparator)
                {
                    e.Handled = true;
                    return;
                }
            }

            if (e.KeyChar == '-')
            {
                if (edit.Text.Contains("-") || (_FieldInfo.EnableNegative != null ? !(bool)_FieldInfo.EnableNegative : !RView.AllowNegativeValue))
                {
                    e.Handled = true;
                    return;
                }

                if (edit.SelectionStart > 0)
                {
                    e.Handled = true;
                    return;
                }
            }
            
            // A second separator is discarded. No return follows, so the length check still runs.
            bool contains_sep = edit.Text.Contains(NumberDecimalSeparator.ToString());
            if (e.KeyChar == NumberDecimalSeparator && contains_sep)
                e.Handled = true;

            // Text already longer than 300 characters accepts only backspace. MaxLength from
            // SetMaxLength also limits input.
            if (e.KeyChar != 8 && edit.Text.Length > 300)
            {
                e.Handled = true;
                return;
            }
            #endregion
        }

        /// <summary>
        /// Opens the dictionary picker. The Dictionary code must parse as an int, and the
        /// IReportDictionary service must exist and know that code; otherwise the click silently
        /// does nothing.
        /// </summary>
        private void btDic_Click(object sender, EventArgs e)
        {
            string v = edit.Text;
            int dicCode;
            if (Int32.TryParse(_FieldInfo.Dictionary, out dicCode))
            {
                IReportDictionary dict = MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReportDictionary)) as IReportDictionary;
                if (dict == null || !dict.IsDicExists(dicCode))
                    return;

                // For this dictionary code inside a positive group index, the search starts from
                // the group's INDTAXNUM field value, when that value is non-empty, instead of the
                // typed text.
                if (dicCode == 47 && _FieldInfo.GroupIdx != null)  //PDV only
                {
                    if (_FieldInfo.GroupIdx.Value > 0)
                    {
                        FieldInfo fi_ind_tax_num = PView.Document.GetFieldInfoInGroup(_FieldInfo.GroupIdx.Value, "INDTAXNUM");
                        if (fi_ind_tax_num != null)
                        {
                            var field = PView.Document.GetField(fi_ind_tax_num.FieldName, false);
                            if (!String.IsNullOrEmpty(field))
                                v = field;
                        }
                    }
                }

                // BeforeSpr is subscribed only around ShowDictionary and removed at the end,
                // whether or not a value was picked.
                dict.ShowDictionaryEvent += new ShowDictionaryEventHandler(PView.BeforeSpr);
                if (dict.ShowDictionary(dicCode, v))
                {
                    // Detached so that SetData, SetField and Rebuild do not re-enter
                    // edit_TextChanged while the picked value is applied.
                    edit.TextChanged -= new EventHandler(edit_TextChanged);
                    // For these two field names, the picked numeric value is also written to the
                    // paired code field, when the document has one.
                    if (_FieldInfo.FieldName.ToUpper().Trim() == "REP_DPANM")  //PVN Only
                    {
                        if (PView.Document.GetFieldInfo("REP_DPACD", false) != null)
                            PView.Document.SetField("REP_DPACD", dict.ValueNum);
                    }
                    else if (_FieldInfo.FieldName.ToUpper().Trim() == "REP_ORIGDPANM")  //PVN Only
                    {
                        if (PView.Document.GetFieldInfo("REP_ORIGDPACD", false) != null)
                            PView.Document.SetField("REP_ORIGDPACD", dict.ValueNum);
                    }                   

                    // _DictValue makes Value return the dictionary's data value, and HasChanged
                    // marks the cell as edited, both while SetData reads the control. Both are
                    // cleared again below.
                    _DictValue = dict.DictionaryDataValue;
                    HasChanged = true;
                    bool rebuild_needed;
                    PView.SetData(this, out rebuild_needed);
                        rebuild_needed = true;
                    if (rebuild_needed)
                    {
                        // The active cell and row are recorded before Rebuild so the report can
                        // restore the position afterwards.
                        RView._BeforeRebuildActiveCell = PView.Cell;
                        RView._BeforeRebuildActiveRow = PView.Row;
                        RView.Rebuild(PView.Row);
                        // Removing before adding leaves exactly one subscription, whatever state
                        // the handler was in.
                        edit.TextChanged -= new EventHandler(edit_TextChanged);
                        edit.TextChanged += new EventHandler(edit_TextChanged);
                    }
                    else
                    {
                        edit.TextChanged += new EventHandler(edit_TextChanged);
                        RView.Refresh();
                    }
                    _DictValue = null;
                    HasChanged = false;
                }
                dict.ShowDictionaryEvent -= new ShowDictionaryEventHandler(PView.BeforeSpr);
            }
        }

        /// <summary>
        /// Shared by edit and maskedDate. Left and Right arrows go to the control's own KeyDown
        /// only at a text boundary: Left with the caret at 0 and nothing selected; Right with empty
        /// text, everything selected, or the caret at the end. Other arrow presses stay inside the
        /// editor.
        /// </summary>
        private void edit_KeyDown(object sender, KeyEventArgs e)
        {
            bool handle_key = false;
            try
            {
                if (e.KeyValue == 37) //Стрелка влево
                {
                    if ((edit.Visible && edit.SelectionStart == 0 && edit.SelectedText == string.Empty)
                                || (maskedDate.Visible && maskedDate.SelectionStart == 0 && maskedDate.SelectedText == string.Empty))
                    {
                        handle_key = true;
                    }
                }
                else if (e.KeyValue == 39) //Стрелка вправо
                {
                    if (edit.Visible)
                    {
                        if (edit.Text == string.Empty)
                        {
                            handle_key = true;
                        }
                        if (edit.SelectionLength == edit.Text.Length)
                        {
                            handle_key = true;
                        }
                        if (edit.SelectionStart == edit.Text.Length)
                        {
                            handle_key = true;
                        }
                    }
                    else if (maskedDate.Visible)
                    {
                        // An unfilled date mask counts as empty text.
                        if (maskedDate.Text == string.Empty || maskedDate.Text == "__.__.____")
                        {
                            handle_key = true;
                        }
                        if (maskedDate.SelectionLength == maskedDate.Text.Length)
                        {
                            handle_key = true;
                        }
                        if (maskedDate.SelectionStart == maskedDate.Text.Length)
                        {
                            handle_key = true;
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally, so the decision is applied even if a check above throws. The
                // key is marked handled only when it was forwarded.
                if (handle_key)
                {
                    OnKeyDown(e);
                    e.Handled = handle_key;
                }
            }
        }

        /// <summary>
        /// Grows the control to fit the text and, for memo fields, writes each change straight to
        /// the document.
        /// </summary>
        private void edit_TextChanged(object sender, EventArgs e)
        {
            if (!HasChanged)
                HasChanged = true;
            int MinCntrlHeight = _MinCntrlHeight;
            // GetLineFromCharIndex gives a zero-based line index. A trailing newline starts a line
            // the lookup does not count, so one is added.
            int lnCount = edit.GetLineFromCharIndex(edit.TextLength - 1);
            if (edit.TextLength > 0)
            {
                char lastchar = edit.Text[edit.TextLength - 1];
                if (lastchar == '\r' || lastchar == '\n')
                    lnCount++;
            }
            // The height works out to PreferredHeight × (lines + 1). Example: PreferredHeight 20
            // and lnCount 2 give 60.
            Size recommendedSize = new Size(this.Size.Width, ((edit.Font.Height) * (lnCount + 1)) + ((edit.PreferredHeight - edit.Font.Height) * (lnCount + 1)));

            // Resizes only above the height recorded in SetFocus, so deleting lines never shrinks
            // the control below where editing started.
            if (recommendedSize.Height != this.Size.Height && recommendedSize.Height > MinCntrlHeight)
            {
                // The button's Y is saved and restored because resizing the control would move the
                // right-anchored button.
                int btHeight = 0;
                if (btDic.Visible)
                    btHeight = btDic.Location.Y;
                this.Size = recommendedSize;
                if (btDic.Visible)
                {
                    btDic.Height = recommendedSize.Height;
                    btDic.Location = new Point(btDic.Location.X, btHeight);
                }
                Refresh();
            }

            // Memo fields push each keystroke through SetData. The lock stops nested TextChanged
            // calls, and SetFocus, from repeating this while it runs.
            if (_FieldInfo.IsMemo && !_RebuildEditLock)
            {
                _RebuildEditLock = true;
                try
                {
                    // The caret position is saved and restored after SetData, so typing continues
                    // where it was.
                    int SelStart = edit.SelectionStart;
                    // Detached so that changes made during SetData do not recurse. It is
                    // reattached only when no rebuild follows.
                    edit.TextChanged -= new EventHandler(edit_TextChanged);
                    // Cached so that every later step uses the same PageView and ReportView.
                    PageView cur_pv = PView;
                    ReportView cur_rv = RView;
                    HasChanged = true;
                    bool rebuild_needed;
                    cur_pv.SetData(this, out rebuild_needed);
                    if (rebuild_needed)
                    {
                        cur_rv._BeforeRebuildActiveCell = cur_pv.Cell;
                        cur_rv._BeforeRebuildActiveRow = cur_pv.Row;
                        // Called before Rebuild, using the row saved just above.
                        cur_pv.ReSetActiveCell();
                        cur_rv.Rebuild(cur_rv._BeforeRebuildActiveRow);
                    }
                    else
                    {
                        edit.TextChanged += new EventHandler(edit_TextChanged);
                    }
                    HasChanged = false;
                    edit.SelectionStart = SelStart;
                }
                finally
                {
                    _RebuildEditLock = false;
                }
            }
        }

        /// <summary>
        /// Strips the mask placeholders and parses with the current culture. Only dates within the
        /// year limits are kept; a DateMaxYear of 0 or less means no upper limit. Example: with
        /// DateMinYear 1900, 01.01.1899 yields null.
        /// </summary>
        private void maskedDate_TextChanged(object sender, EventArgs e)
        {
            if (!HasChanged)
                HasChanged = true;
            DateTime dt;
            if (DateTime.TryParse(maskedDate.Text.Replace("_", ""), out dt))
            {
                if (dt.Year < this.Info.DateMinYear)
                    _DateValue = null;
                else if (this.Info.DateMaxYear > 0 && dt.Year > this.Info.DateMaxYear)
                    _DateValue = null;
                else
                    _DateValue = dt;
            }
            else
                _DateValue = null;
        }

        #endregion

        #region Public members

        /// <summary>
        /// True only while the text box is shown in multiline mode, which SetFocus turns on.
        /// </summary>
        public bool IsMultilineText
        {
            get
            {
                if (edit == null)
                    return false;
                return (edit.Visible && edit.Multiline);
            }
        }

        /// <summary>
        /// Reports the flag computed by SetFocus, only while the multiline text box is shown.
        /// </summary>
        public bool NeedRebuildReport
        {
            get
            {
                if (edit == null)
                    return false;
                return (edit.Visible && edit.Multiline && _NeedRebuild);
            }
        }

        /// <summary>
        /// String form of the edited value. In design mode it is null. Check-box fields give "1" or
        /// "0", date fields give the date or an empty string, and dictionary fields give XML.
        /// </summary>
        public string Value
        {
            get
            {
                if (this.DesignMode)
                    return null;
                if (Info.IsCheckBoxType != null)
                    if (Info.IsCheckBoxType.Value)
                        return edit.TextLength > 0 ? "1" : "0";

                // Info and FieldType must be set here, and an unlisted type throws.
                switch (Info.FieldType.ToLower())
                {
                    case "float":
                        return edit.Text;
                    case "string":
                    case "int":
                    case "long":
                        return edit.Text;
                    case "date":
                        // Date.ToString uses the current culture's default format, which includes
                        // the midnight time part.
                        return (_DateValue != null ? _DateValue.Value.Date.ToString() : String.Empty);
                    case "vbdictionary":
                        if (_DictValue != null)
                            return _DictValue;
                        // Without a picked value, the typed text is escaped and wrapped as the
                        // name attribute of an empty dictionary-value element.
                        return String.Format("<dictionary-value name=\"{0}\"></dictionary-value>", RemoveSpecXmlChar(edit.Text));
                    default:
                        throw (new Exception("Info.FieldType: Unsupported field type."));
                }
            }
            // Ignored in design mode or when Info or FieldType is missing, so Info must be set
            // first. Each text-based case adds one edit_TextChanged subscription, and
            // ResetTextChangedEvent removes one.
            set
            {
                if (this.DesignMode)
                    return;
                if (this.Info == null)
                    return;
                if (this.Info.FieldType == null)
                    return;

                switch (this.Info.FieldType.ToLower())
                {
                    case "string":
                        // Only staged here; SetFocus copies _EditValue into edit.
                        PrevValue = value;
                        _EditValue = value;
                        edit.TextChanged += new EventHandler(edit_TextChanged);
                        break;
                    case "int":
                    case "float":
                    case "long":
                        {
                            PrevValue = value;
                            // Non-empty float values are passed through ReportView.TrimFloatValue
                            // with ',' before staging.
                            if (this.Info.FieldType.ToLower() == "float" && !String.IsNullOrEmpty(value))
                                _EditValue = ReportView.TrimFloatValue(value, ',');
                            else
                                _EditValue = value;
                            edit.TextChanged += new EventHandler(edit_TextChanged);
                            break;
                        }
                    // Converted with Convert.ToDateTime in the current culture and shown as
                    // dd.MM.yyyy. Setting the text raises maskedDate_TextChanged, which re-derives
                    // _DateValue against the year limits. PrevValue is not updated for dates.
                    case "date":
                        if (!String.IsNullOrEmpty(value))
                        {
                            _DateValue = Convert.ToDateTime(value);
                            maskedDate.Text = _DateValue.Value.ToString("dd.MM.yyyy");
                        }
                        else
                            _DateValue = null;
                        break;
                    case "vbdictionary":
                        {
                            PrevValue = value;
                            // Dropping the previous pick makes Value wrap the text again until a
                            // new value is chosen.
                            _DictValue = null;
                            _EditValue = value;
                            if (this.Info.DicType.ToLower() == "float" && !String.IsNullOrEmpty(value))
                            {
                                _EditValue = ReportView.TrimFloatValue(value, ',');
                            }

                            edit.TextChanged += new EventHandler(edit_TextChanged);

                            break;
                        }
                    default:
                        throw (new Exception("Info.FieldType: Unsupported field type."));
                }
            }
        }

        /// <summary>
        /// Raw text of the text box, for every field type.
        /// </summary>
        public string ControllText
        {
            get
            {
                return edit.Text;
            }
        }

        /// <summary>
        /// Returns an empty string when the input is valid, otherwise a message. For dictionary
        /// fields it can also rewrite edit.Text, set _DictValue and reset HasChanged, so reading it
        /// has effects.
        /// </summary>
        public string CheckValue
        {
            get
            { 
                // Check-box fields always pass.
                if (Info.IsCheckBoxType != null)
                    if (Info.IsCheckBoxType.Value)
                        return "";
                
                string check_value = String.Empty;
                //Проверка на регулярное выражение поля
                if (!String.IsNullOrEmpty(this.Info.RegExp)) 
                {
                    // The pattern is tested against the text box even for date fields.
                    // Regex.IsMatch succeeds on a partial match unless the pattern is anchored.
                    if (!Regex.IsMatch(edit.Text, this.Info.RegExp))
                    {
                        if (String.IsNullOrEmpty(Info.RegExpMsg))
                            return "Внесене значення не відповідає формату поля.";
                        else
                            return Info.RegExpMsg;
                    }
                }

                //Проверка на правильное значение типов
                string fieldType = this.Info.FieldType.ToLower();
                // Date checks run only when no valid date is held and the text has content beyond
                // placeholders and separators. An empty mask passes. Re-parsing tells an
                // out-of-range year apart from an unparseable date.
                if (maskedDate.Visible)
                {
                    string[] dDate = maskedDate.Text.Split('.');

                    if(!_DateValue.HasValue)
                        if (maskedDate.Text.Replace("_", "").Replace(".", "").Replace(CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator, "") != String.Empty)
                        {
                            DateTime dt;
                            if (DateTime.TryParse(maskedDate.Text.Replace("_", ""), out dt))
                            {
                                if (dt.Year < this.Info.DateMinYear)
                                    check_value = "Дата менше допустимої (" + this.Info.DateMinYear.ToString() + ")";
                                else if (this.Info.DateMaxYear > 0 && dt.Year > this.Info.DateMaxYear)
                                    check_value = "Дата більше допустимої (" + this.Info.DateMaxYear.ToString() + ")";
                            }
                            else
                                check_value = "Невірний формат дати";
                        }
                }
                else
                {
                    // A lone minus or lone separator, which the key filters allow, is rejected
                    // here. The text is then parsed in the current culture. Example: "9999999999"
                    // passes the 10-character key filter but fails Int32.TryParse.
                    if ((fieldType == "long" || fieldType == "float" || fieldType == "int") && !String.IsNullOrEmpty(edit.Text))
                    {
                        if (edit.Text == "-" || edit.Text == NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0].ToString())
                        {
                            check_value = "Невірний формат числового типу";
                        }
                        else
                        {
                            if (fieldType == "float")
                            {
                                double val;
                                if (!Double.TryParse(edit.Text, out val))
                                {
                                    check_value = "Невірний формат числового типу";
                                }
                            }
                            else if (fieldType == "long")
                            {
                                long val;
                                if (!Int64.TryParse(edit.Text, out val))
                                    check_value = "Невірний формат числового типу";
                            }
                            else if (fieldType == "int")
                            {
                                Int32 val;
                                if (!Int32.TryParse(edit.Text, out val))
                                    check_value = "Невірний формат числового типу";
                            }
                        }
                    }
                    else if (fieldType == "vbdictionary" && !String.IsNullOrEmpty(edit.Text))
                    {
                        PageView cur_pv = this.PView;
                        string dicFieldType = this.Info.DicType.ToLower();

                        // Only long and float dictionary types get numeric checks.
                        if (dicFieldType == "long" || dicFieldType == "float")
                        {
                            double val;
                            long longVal;
                            string ssep = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0].ToString();
                            // The long type must parse as Int64. A float that is only "-" or only
                            // the separator fails before any parsing.
                            if (edit.Text == "-" || edit.Text == ssep || (dicFieldType == "long" && !Int64.TryParse(edit.Text, out longVal)))
                                check_value = "Невірний формат числового типу";
                            else if (dicFieldType == "float")
                            {
                                // Both separators are normalized to the culture's. Example: with
                                // ssep ",", "1.5" becomes "1,5".
                                string test_val = edit.Text;
                                if (ssep == ",")
                                    test_val = test_val.Replace(".", ssep);
                                else
                                    test_val = test_val.Replace(",", ssep);
                                if (!Double.TryParse(test_val, out val))
                                {
                                    check_value = "Невірний формат числового типу";
                                }
                                else
                                {
                                    // Decimal places come from the cell's Digits when it is
                                    // non-negative, otherwise from RView.UmDigit. High precision
                                    // cells use 6, or HightPrecisionDigitVal when it is positive.
                                    ReportDataRow current_dr = cur_pv.Report.DataRow[cur_pv.Row];
                                    ReportDBCell current_cell = current_dr.RowTemplate.Cells[cur_pv.Cell] as ReportDBCell;
                                    var w_digit = current_cell.Digits >= 0 ? current_cell.Digits : RView.UmDigit;
                                    if (current_cell.HightPrecision)
                                    {
                                        w_digit = 6;
                                        if (current_cell.HightPrecisionDigitVal > 0)
                                            w_digit = current_cell.HightPrecisionDigitVal;
                                    }
                                    // Rounds away from zero, then formats with the invariant N
                                    // pattern, whose "," group marks are dropped and whose "."
                                    // becomes ssep. Example: 1234.5678 with 2 digits gives
                                    // "1,234.57", then "1234.57", then "1234,57" when ssep is ",",
                                    // before TrimFloatValue.
                                    double round = Math.Round(val, w_digit, MidpointRounding.AwayFromZero);
                                    test_val = round.ToString("N" + w_digit.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                                    test_val = test_val.Replace(",", "").Replace(".", ssep);
                                    test_val = ReportView.TrimFloatValue(test_val, ssep[0]);
                                }
                                // The text box receives the normalized string in both branches,
                                // including the unparsed one.
                                edit.Text = test_val;
                                // PrevValue goes through the same normalization, so a value that
                                // only differs by formatting is not counted as a change.
                                string prev_val = PrevValue;
                                if (ssep == ",")
                                    prev_val = prev_val.Replace(".", ssep);
                                else
                                    prev_val = prev_val.Replace(",", ssep);
                                prev_val = ReportView.TrimFloatValue(prev_val, ssep[0]);
                                if (String.CompareOrdinal(test_val, prev_val) == 0) { HasChanged = false; };
                            }
                        }
                        int dic_code;
                        // The lookup runs only if no error was found yet, the field requires
                        // dictionary values, nothing was picked, the text differs from PrevValue,
                        // and the dictionary code is numeric.
                        if (string.IsNullOrEmpty(check_value) && _FieldInfo.NeedCheckSprVal && _DictValue == null && PrevValue != edit.Text && Int32.TryParse(this.Info.Dictionary, out dic_code))
                        {
                            IReportDictionary dict = MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReportDictionary)) as IReportDictionary;
                            if (dict != null && dict.IsDicExists(dic_code))
                            {
                                List<string> fieldNamesInLocalSpr = new List<string>();
                                DataTable sprSchema = dict.GetSprShema(dic_code);
                                // The explicit DicFieldName is searched only for FieldXInfo.
                                // Otherwise numeric types search every column except CODE and
                                // date/time columns, and text types search the string columns
                                // except CODE.
                                if (!String.IsNullOrEmpty(this.Info.DicFieldName) && this.Info is FieldXInfo)
                                    fieldNamesInLocalSpr.Add(this.Info.DicFieldName);
                                else if (dicFieldType == "long" || dicFieldType == "float")
                                {
                                    foreach (DataColumn column in sprSchema.Columns)
                                    {
                                        string columnName = column.ColumnName;
                                        if (columnName.ToUpper().Trim() != "CODE" && column.DataType != typeof(DateTime) && column.DataType != typeof(TimeSpan))
                                            fieldNamesInLocalSpr.Add(columnName);
                                    }
                                }
                                else
                                {
                                    foreach (DataColumn column in sprSchema.Columns)
                                    {
                                        string columnName = column.ColumnName;
                                        if (columnName.ToUpper().Trim() != "CODE" && column.DataType == typeof(string))
                                            fieldNamesInLocalSpr.Add(columnName);
                                    }
                                }
                                // Every candidate column is queried, and the last non-empty match
                                // becomes _DictValue. With no match the text and value are cleared
                                // and a message is returned.
                                bool _Finded = false;
                                foreach (string fldName in fieldNamesInLocalSpr)
                                {
                                    string ss = dict.GetDicDataValue(dic_code, this.Info.DicFilter, fldName, edit.Text, sprSchema);
                                    _Finded |= !String.IsNullOrEmpty(ss);
                                    if (!String.IsNullOrEmpty(ss))
                                        _DictValue = ss;
                                }
                                if (!_Finded)
                                {
                                    check_value = "Вказане значення відсутнє в довіднику. Будь ласка, оберіть значення з довідника!";
                                    _DictValue = null;
                                    edit.Text = String.Empty;
                                }
                            }
                        }
                    }
                }
                return check_value;
            }
        }

        /// <summary>
        /// Ignored in design mode. Each assignment re-runs SetControlInfo, which re-chooses the
        /// visible editor and its handlers.
        /// </summary>
        public FieldInfo Info
        {
            get
            {
                return _FieldInfo;
            }
            set
            {
                if (this.DesignMode)
                    return;
                _FieldInfo = value;
                SetControlInfo();
            }
        }

        /// <summary>
        /// Only Alignment is applied. Near, Center and Far map to left, centered and right
        /// alignment in both editors.
        /// </summary>
        public StringFormat Format
        {
            get
            {
                return _Format;
            }
            set
            {
                _Format = value;
                switch (_Format.Alignment)
                {
                    case StringAlignment.Center:
                        edit.TextAlign = HorizontalAlignment.Center;
                        maskedDate.Appearance.TextHAlign = Infragistics.Win.HAlign.Center;
                        break;
                    case StringAlignment.Far:
                        edit.TextAlign = HorizontalAlignment.Right;
                        maskedDate.Appearance.TextHAlign = Infragistics.Win.HAlign.Right;
                        break;
                    case StringAlignment.Near:
                        edit.TextAlign = HorizontalAlignment.Left;
                        maskedDate.Appearance.TextHAlign = Infragistics.Win.HAlign.Left;
                        break;
                }
            }
        }

        /// <summary>
        /// Applies to the text box and date editor only. The dictionary button's visibility is
        /// settled in SetControlInfo.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return edit.ReadOnly;
            }
            set
            {
                edit.ReadOnly = value;
                maskedDate.ReadOnly = value;
            }
        }

        /// <summary>
        /// Propagated to both editors so the cell keeps one background.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
                edit.BackColor = value;
                maskedDate.BackColor = value;
            }
        }

        public DateTime? DateValue
        {
            get
            {
                return _DateValue;
            }
        }

        /// <summary>
        /// Acts only when the text box is visible, so it must follow Info. dbcell supplies only the
        /// decimal places for float limits.
        /// </summary>
        internal void SetMaxLength(int length, ReportDBCell dbcell)
        {
            if (edit.Visible)
            {   
                PageView cur_pv = this.PView;
                var defdigit =  dbcell.Digits >= 0 ? dbcell.Digits : RView.UmDigit;
                string fieldType = this.Info.FieldType.ToLower();
                switch (fieldType)
                {
                    case "int":
                        {
                            // Int and long default to 11 and 20 characters; a positive length
                            // overrides either.
                            edit.MaxLength = 11;
                            if (length > 0)
                            {
                                edit.MaxLength = length;
                            }
                            break;
                        }
                    case "long":
                        {
                            edit.MaxLength = 20;
                            if (length > 0)
                            {
                                edit.MaxLength = length;
                            }
                            break;
                        }
                    case "float":
                        {
                            // Float ignores length and uses 16 + digits + 2. Example: 2 digits
                            // gives 20.
                            edit.MaxLength = 16 + defdigit + 1 + 1;
                            break;

                        }
                    case "vbdictionary":
                        {
                            string dicFieldType = this.Info.DicType.ToLower();

                            // Dictionary fields follow their DicType: long and float as above.
                            // Other types take a positive length, or 32767 when none is given.
                            if (dicFieldType == "long")
                            {
                                edit.MaxLength = 20;
                                if (length > 0)
                                {
                                    edit.MaxLength = length;
                                }
                            }
                            else if (dicFieldType == "float")
                            {
                                edit.MaxLength = 16 + defdigit + 1 + 1;
                            }
                            else if (length > 0)
                            {
                                edit.MaxLength = length;
                            }
                            else
                            {
                                edit.MaxLength = 32767;
                            }

                            break;
                        }
                    default:
                        {
                            // Any other type takes a positive length, or 32767 when none is given.
                            if (length > 0)
                            {
                                edit.MaxLength = length;
                            }
                            else
                            {
                                edit.MaxLength = 32767;
                            }
                            break;
                        }
                }
            }
        }

        internal void SetContextMenu(ContextMenuStrip menuStrip)
        {
            // Assigns the menu only to the visible editor, and only if it has none, so an existing
            // menu is kept.
            if (edit.Visible && edit.ContextMenuStrip == null)
                edit.ContextMenuStrip = menuStrip;
            if (maskedDate.Visible && maskedDate.ContextMenuStrip == null)
                maskedDate.ContextMenuStrip = menuStrip;
        }
        #endregion

        public void ResetTextChangedEvent()
        {
            // Removes one edit_TextChanged subscription added by the Value setter or btDic_Click.
            edit.TextChanged -= new EventHandler(edit_TextChanged);
        }

        #region Nested UserControl members

        /// <summary>
        /// Переводим фокус в контрол редактирования
        /// </summary>
        public bool Focus()
        {
            // Hides the inherited Focus rather than overriding it, so only calls through an
            // InputControl reference reach SetFocus. It always returns true.
            SetFocus();
            return true;
        }

        /// <summary>
        /// Prepares the visible editor for typing. It loads _EditValue, scales the font to the
        /// zoom, sizes the control to the text, places the dictionary button and selects the text.
        /// HasChanged is cleared at the end.
        /// </summary>
        public void SetFocus()
        {
            if (edit.Visible)
            {
                // This height becomes the floor that TextChanged and the end of this method
                // respect.
                _MinCntrlHeight = this.Size.Height;
                edit.Font = NewFontSize(base.Font);
                string fieldType = this.Info.FieldType.ToUpper();
                // String, dictionary and float fields become multiline unless the field is split
                // into cells. Int and long stay single-line.
                if (fieldType == "STRING" || fieldType == "VBDICTIONARY" || fieldType == "FLOAT")
                {
                    if (!_FieldInfo.IsSplitToCell)
                    {
                        edit.Multiline = true;
                        _BeginEditLines = 0;
                        int BeginCntrlHeight = this.Size.Height;
                        edit.Size = new Size(this.Size.Width, this.Size.Height + 5);
                        // Assigning the text may raise edit_TextChanged, subscribed by the Value
                        // setter, and that handler can already enlarge the control.
                        edit.Text = _EditValue;

                        // Finds the index of the last line. When it equals TextLength - 1, it is
                        // reset to 0.
                        if (edit.TextLength > 0)
                            _BeginEditLines = edit.GetLineFromCharIndex(edit.TextLength - 1);
                        if (_BeginEditLines == edit.TextLength - 1)
                            _BeginEditLines = 0;

                        //Строки могут не добавляться так как поиск идет по последнему не пустому элементу
                        if (edit.TextLength > 0)
                        {
                            char lastchar = edit.Text[edit.TextLength - 1];
                            if (lastchar == '\r' || lastchar == '\n')
                                _BeginEditLines++;
                        }

                        // Computed the same way as in edit_TextChanged: PreferredHeight × (lines +
                        // 1).
                        Size recommendedSize = new Size(this.Size.Width, ((edit.Font.Height) * (_BeginEditLines + 1)) + ((edit.PreferredHeight - edit.Font.Height) * (_BeginEditLines + 1)));

                        _NeedRebuild = false;

                        // Flags a rebuild when the control already grew by more than half a line's
                        // share of its height. Example: height 20 with _BeginEditLines 1 needs
                        // more than 25 to set it.
                        if (this.Size.Height > BeginCntrlHeight + (this.Size.Height / (2 * (_BeginEditLines + 1)))) //Для проверки изменился ли размер контрола
                            _NeedRebuild = true;

                        // Only grows the control here; the floor below restores the height if it
                        // shrank.
                        if (recommendedSize.Height > this.Size.Height)
                            this.Size = recommendedSize;
                    }
                    else
                        edit.Multiline = false;
                }
                else
                    edit.Multiline = false;
                // Fits the text box to the control before the button width is added.
                edit.Size = this.Size;
                // With a button visible, focus waits until the layout below is done.
                if (!btDic.Visible)
                    edit.Focus();
                // Loads the staged text for single-line editors, which skipped the multiline
                // branch.
                if (edit.Text != _EditValue)
                    edit.Text = _EditValue;
                if (_MinCntrlHeight > this.Size.Height)
                    this.Size = new Size(this.Size.Width, _MinCntrlHeight);

                // Skipped during a memo rebuild so the caret set by edit_TextChanged is kept. Memo
                // fields put the caret at the end; other fields select everything so typing
                // replaces it.
                if (!_RebuildEditLock)
                {
                    if (_FieldInfo.IsMemo)
                    {
                        edit.SelectionStart = edit.Text.Length;
                        edit.SelectionLength = 0;
                    }
                    else
                        edit.SelectAll();
                }
            }

            if (btDic.Visible)
            {
                // The button width is the smaller of the font height and the height per line.
                // Example: font 13, height 60, 2 lines gives min(13, 30) = 13. The control then
                // widens by the button, which sits right of the text box at y -1.
                btDic.Size = new Size(_BeginEditLines > 0 ? Math.Min(edit.Font.Height, this.Size.Height / _BeginEditLines) : Math.Min(edit.Font.Height, this.Size.Height), this.Size.Height);
                this.Size = new Size(edit.Width + btDic.Width, edit.Height);
                btDic.Location = new Point(edit.Width, -1);
                btDic.BringToFront();
                edit.Focus();
                if (PView.Report.ReportZoom != 1)
                {
                    // At any zoom other than 1, the button font scales with its width. Example:
                    // width 13 gives 5.2.
                    btDic.Font = new Font(btDic.Font.FontFamily, btDic.Width / 2.5f);
                }
            }
            if (maskedDate.Visible)
            {
                // The date editor gets the zoomed font, fills the control and starts fully
                // selected.
                maskedDate.Font = NewFontSize(base.Font);
                maskedDate.Size = this.Size;
                maskedDate.Focus();
                maskedDate.SelectAll();
            }
            // Clears the change flag, which loading the text may have set, so only later edits
            // count.
            this.HasChanged = false;
        }

        /// <summary>
        /// Opens the dictionary picker the same way the button does, unless this dictionary is
        /// listed in DontShowSprList.
        /// </summary>
        public void CallDictionary()
        {
            if (this.Info.FieldType.ToLower() == "vbdictionary")
            {
                if (RView.DontShowSprList == null || !RView.DontShowSprList.Contains(this.Info.Dictionary)) { btDic_Click(null, null); }
            }
        }

        /// <summary>
        /// Sets the text, then reads CheckValue only for its effects (rounding, dictionary lookup,
        /// clearing). The message is discarded.
        /// </summary>
        public void SetEditText(string value)
        {
            edit.Text = value;
            string checkResult = CheckValue;
            this.Refresh();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning false leaves Enter to normal key processing.
            if (keyData == Keys.Return)
                return false;
            // Page and Ctrl+Home/End navigation is handed to the PageView and consumed.
            if (keyData == Keys.PageDown)
            {
                PView.SetPageDownFocusControl();
                return true;
            }
            if (keyData == Keys.PageUp)
            {
                PView.SetPageUpFocusControl();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Home))
            {
                PView.SetFirstFocusControl();
                return true;
            }
            if (keyData == (Keys.Control | Keys.End))
            {
                PView.SetLastFocusControl();
                return true;
            }
            if (this.Info.FieldType.ToLower() == "vbdictionary")
            {
                // F3 or Alt+Down opens the dictionary. The key is consumed even when the
                // dictionary is suppressed.
                if (keyData == Keys.F3 || keyData == (Keys.Alt | Keys.Down))
                {
                    if (RView.DontShowSprList == null || !RView.DontShowSprList.Contains(this.Info.Dictionary))
                        btDic_Click(null, null);
                    return true;
                }
            }
            // Up leaves a multiline editor only when it is empty, or the caret is on its first
            // line without everything selected. Single-line and date editors always hand it on.
            if (keyData == Keys.Up)
            {
                bool ProcessThis = false;
                if (edit.Visible && edit.Multiline)
                {
                    if (edit.Text == String.Empty || (edit.SelectionLength != edit.Text.Length && edit.GetFirstCharIndexOfCurrentLine() == 0))
                        ProcessThis = true;
                }
                else
                {
                    if (edit.Visible && !edit.Multiline)
                        ProcessThis = true;
                    else if (maskedDate.Visible)
                        ProcessThis = true;
                }
                if (ProcessThis)
                {
                    PageView cur_pv = this.PView;
                    // Without data cells before this one, SetPrevFocusControl is called with the
                    // last data row index and -1; otherwise SetCtrlUpFocusControl moves up.
                    if (!PView.HasAnyDBCellFromBegin)
                        PView.SetPrevFocusControl(cur_pv.Report.DataRow.Count - 1, -1);
                    else 
                        cur_pv.SetCtrlUpFocusControl();
                }
                return ProcessThis;
            }
            // Down leaves a multiline editor when it is empty, everything is selected, or the
            // caret is on the last line.
            if (keyData == Keys.Down)
            {
                bool ProcessThis = false;
                if (edit.Visible && edit.Multiline)
                {
                    if (edit.Text == String.Empty || edit.SelectionLength == edit.Text.Length || edit.GetLineFromCharIndex(edit.SelectionStart) == edit.GetLineFromCharIndex(edit.TextLength - 1))
                        ProcessThis = true;
                }
                else
                {
                    if (edit.Visible && !edit.Multiline)
                        ProcessThis = true;
                    else if (maskedDate.Visible)
                        ProcessThis = true;
                }
                if (ProcessThis)
                {
                    PageView cur_pv = this.PView;
                    // Without data cells after this one, SetNextFocusControl(0, -1) is used;
                    // otherwise SetCtrlDownFocusControl.
                    if (!cur_pv.HasAnyDBCellFromEnd)
                        cur_pv.SetNextFocusControl(0, -1);
                    else
                        cur_pv.SetCtrlDownFocusControl();
                }
                return ProcessThis;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Copy and cut go to the visible text box. In the date editor they act only when something
        /// is selected.
        /// </summary>
        protected internal void Copy_Action()
        {
            if (edit.Visible)
                edit.Copy_Action();
            else
            {
                if (maskedDate.SelectionLength > 0)
                    maskedDate.Copy();
            }
        }

        protected internal void Cut_Action()
        {
            if (edit.Visible)
                edit.Cut_Action();
            else
            {
                if (maskedDate.SelectedText != "")
                    maskedDate.Cut();
            }
        }

        /// <summary>
        /// After pasting into an editable text box, any validation message undoes the paste.
        /// CheckValue may also have rewritten the text first. The date editor pastes only when the
        /// clipboard holds text.
        /// </summary>
        protected internal void Paste_Action()
        {
            if (edit.Visible && !edit.ReadOnly)
            {
                edit.Paste_Action();
                if (CheckValue != string.Empty)
                    Undo_Action();
            }
            else
                if (!maskedDate.ReadOnly && System.Windows.Forms.Clipboard.GetDataObject().GetDataPresent(System.Windows.Forms.DataFormats.Text))
                maskedDate.Paste();
        }

        /// <summary>
        /// Undo applies only to an editable text box; the date editor is left alone.
        /// </summary>
        protected internal void Undo_Action()
        {
            if (edit.Visible && !edit.ReadOnly)
                edit.Undo_Action();
        }
        #endregion

        /// <summary>
        /// On every mouse move over the control or text box, the tooltip for the active cell is
        /// hidden and shown again.
        /// </summary>
        private void InputControl_MouseMove(object sender, MouseEventArgs e)
        {
            ReportDataRow dr = RView.Report.DataRow[PView.Row];
            ReportDBCell cell = dr.RowTemplate.Cells[PView.Cell] as ReportDBCell;
            PView.HideToolTip(cell, dr);
            PView.ShowToolTip();
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btDic;
        private Infragistics.Win.UltraWinEditors.UltraDateTimeEditor maskedDate;
        /// <summary>
        /// ScrolledTextBox supplies the Copy_Action, Cut_Action, Paste_Action and Undo_Action calls
        /// used above.
        /// </summary>
        private ScrolledTextBox edit;

        /// <summary>
        /// Disposes the designer container when there is one, then the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both editors share edit_KeyDown. edit.TextChanged is not wired here but by the Value
        /// setter and btDic_Click. The text box's built-in shortcuts are disabled, and the date
        /// editor starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.btDic = new System.Windows.Forms.Button();
            this.maskedDate = new Infragistics.Win.UltraWinEditors.UltraDateTimeEditor();
            this.edit = new ScrolledTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.maskedDate)).BeginInit();
            this.SuspendLayout();
            // 
            // btDic
            // 
            this.btDic.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btDic.AutoEllipsis = true;
            this.btDic.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btDic.Font = new System.Drawing.Font("Arial", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btDic.Location = new System.Drawing.Point(84, -2);
            this.btDic.Margin = new System.Windows.Forms.Padding(0);
            this.btDic.Name = "btDic";
            this.btDic.Size = new System.Drawing.Size(16, 16);
            this.btDic.TabIndex = 4;
            this.btDic.TabStop = false;
            this.btDic.Text = "...";
            this.btDic.UseVisualStyleBackColor = true;
            this.btDic.Click += new System.EventHandler(this.btDic_Click);
            // 
            // maskedDate
            // 
            this.maskedDate.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.maskedDate.AutoSize = false;
            this.maskedDate.BorderStyle = Infragistics.Win.UIElementBorderStyle.None;
            this.maskedDate.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.maskedDate.Location = new System.Drawing.Point(0, 0);
            this.maskedDate.Margin = new System.Windows.Forms.Padding(0);
            this.maskedDate.Name = "maskedDate";
            this.maskedDate.Size = new System.Drawing.Size(100, 17);
            this.maskedDate.TabIndex = 5;
            this.maskedDate.UseAppStyling = false;
            this.maskedDate.Visible = false;
            this.maskedDate.TextChanged += new System.EventHandler(this.maskedDate_TextChanged);
            this.maskedDate.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edit_KeyDown);
            // 
            // edit
            // 
            this.edit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.edit.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.edit.Location = new System.Drawing.Point(0, 0);
            this.edit.Margin = new System.Windows.Forms.Padding(0);
            this.edit.Name = "edit";
            this.edit.ShortcutsEnabled = false;
            this.edit.Size = new System.Drawing.Size(100, 13);
            this.edit.TabIndex = 0;
            this.edit.KeyDown += new System.Windows.Forms.KeyEventHandler(this.edit_KeyDown);
            this.edit.MouseMove += new System.Windows.Forms.MouseEventHandler(this.InputControl_MouseMove);
            // 
            // InputControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.btDic);
            this.Controls.Add(this.edit);
            this.Controls.Add(this.maskedDate);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "InputControl";
            this.Size = new System.Drawing.Size(100, 13);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.InputControl_MouseMove);
            ((System.ComponentModel.ISupportInitialize)(this.maskedDate)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
