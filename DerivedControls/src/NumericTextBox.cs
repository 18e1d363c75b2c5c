using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DerivedControls
{
    /// <summary> TextBox derivative that only allows for numeric input </summary>
    public class NumericTextBox : TextBox
    {
        /// <summary> Various keys that are allowed via  the OnKeyDown method </summary>
        private static List<int> _ALLOWED_KEYS = new List<int>()
        {
            48, 49, 50, 51, 52, 53, 54, 55, 56, 57, // top row numbers
            96, 97, 98, 99, 100, 101, 102, 103, 104, 105, // numpad numbers
            187, 189, // + - non-numpad
            107, 109, // + - numpad
            8 // backspace
        };

        /// <summary> Indicates if the initial values have been initialized or not </summary>
        private bool _textInitialized = false;

        /// <summary> The scaled value to use for all manipulations </summary>
        private decimal? _value;

        /// <summary> The scale to use to change the displayed value; 1 (no decimal positions) until
        /// DecimalPositions is set </summary>
        private int _scale = 1;

        /// <summary> The string to use for formatting purposes </summary>
        private string _format;

        /// <summary> The user defined number of decimal positions to show </summary>
        private int? _decimalPositions;

        /// <summary> The user defined indicator to whether to allow an empty value or not </summary>
        private bool? _allowEmpty;

        /// <summary> Get or set the value of the number of decimal positions to utilize </summary>
        public int DecimalPositions
        {
            get { return _decimalPositions.HasValue ? _decimalPositions.Value : 0; }
            set
            {
                _decimalPositions = value;

                // Scale is 10^DecimalPositions, so 2 places gives 100; _value holds the number
                // times this scale.
                _scale = (int)Math.Pow(10d, _decimalPositions.Value);
                string decimalString = _decimalPositions.Value == 0 ? "" : new String('0', _decimalPositions.Value);
                // The second section of the format makes negatives render with a minus, e.g. 2
                // places gives "0.00;-0.00".
                _format = _decimalPositions.Value != 0 ? (_format = "0." + (decimalString) + ";-0." + (decimalString)) : (_format = "0;-0");

                // Called from both setters so the starting text is set only once both properties
                // have been assigned, in either order.
                InitialValue();
            }
        }

        /// <summary> Get or set whether to allow an empty value or not </summary>
        public bool AllowEmpty
        {
            get { return _allowEmpty.HasValue ? _allowEmpty.Value : false; }
            set
            {
                _allowEmpty = value;
                InitialValue();
            }
        }

        /// <summary> Get the horizontal text align whether changed in the designer </summary>
        [ReadOnly(true)]
        public new HorizontalAlignment TextAlign
        {
            get { return HorizontalAlignment.Right; }
        }

        /// <summary> Constructs a new NumericTextBox instance </summary>
        public NumericTextBox()
        {
            base.TextAlign = HorizontalAlignment.Right;
        }

        /// <summary> Sets the initial value used for some optimization </summary>
        private void InitialValue()
        {
            // Runs only once and only after both DecimalPositions and AllowEmpty are set; until
            // then _value stays null and keystrokes that need it do nothing.
            if (!_textInitialized && _decimalPositions.HasValue && _allowEmpty.HasValue)
            {
                _textInitialized = true;
                if (!_allowEmpty.Value)
                {
                    _value = 0;
                    // With empty not allowed the box starts as zero in the current format, e.g.
                    // "0.00".
                    Text = 0.ToString(_format);
                }
            }
        }

        /// <summary> Restricts the TextBox to numeric input since we're dealing with a 
        /// desimal instead of having to convert back and forth between strings we opt for
        /// evaluating the scaled string version of the value so for example 293.99 becomes
        /// 2939 whenever a character is removed we parse that string and divide the value 
        /// by 10 resulting in for example 293.9 .. this means we never get parsing errors only 
        /// mathematical errors on ineanough scales when negative/positive indication is 
        /// clipped </summary>
        /// <param name="e">The arguments used for the evented behavior</param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if(e.KeyChar == (char)0x03) // C Implies copy
            {
                // An empty box has nothing to copy, and SetText refuses empty text.
                if (Text.Length != 0) Clipboard.SetText(Text);
                e.Handled = true;
            }
            else if(e.KeyChar == (char)0x16) // V Implies paste
            {
                string paste = Clipboard.GetText();
                decimal checker;
                if (decimal.TryParse(paste, out checker))
                {
                    Text = checker.ToString(_format);
                    // Pasted text is the displayed number, so it is scaled up: "12.34" with scale
                    // 100 stores 1234.
                    _value = checker * _scale;
                    SelectionLength = 0;
                    SelectionStart = Text.Length;
                }
                e.Handled = true;
            }
            // Keymap things on non-numpad
            else if (e.KeyChar == (char)61 || e.KeyChar == (char)95)
            {
                e.Handled = true;
            }
            // Handle inverse
            else if (e.KeyChar == '+' || e.KeyChar == '-')
            {
                if (_value.HasValue)
                {
                    // Sign flips apply to the scaled value; the colour then follows the sign.
                    _value = decimal.Negate(_value.Value);
                    if (_value.Value < 0)
                    {
                        ForeColor = Color.Red;
                    }
                    else
                    {
                        ForeColor = SystemColors.WindowText;
                    }
                    Text = (_value.Value / _scale).ToString(_format);
                    SelectionLength = 0;
                    SelectionStart = Text.Length;
                }
                e.Handled = true;
            }
            // Handle backspace
            else if (e.KeyChar == (char)Keys.Back)
            {
                if (_value.HasValue)
                {
                    // Printing the scaled value with no decimals gives its digit string, e.g.
                    // 2939, so dropping the last character shifts every digit one place right.
                    string evaluator = _value.Value.ToString("0;-0");
                    evaluator = evaluator.Substring(0, evaluator.Length - 1);
                    // A lone "-" is left when a negative single digit is removed, e.g. -5; it is
                    // treated as zero and the red colour is cleared.
                    if (evaluator.Length == 1 && evaluator[0] == '-')
                    {
                        _value = 0;
                        if(ForeColor == Color.Red)
                        {
                            ForeColor = SystemColors.WindowText;
                        }
                        Text = AllowEmpty ? "" : 0m.ToString(_format);
                    }
                    else if (evaluator.Length == 0)
                    {
                        _value = 0;
                        Text = AllowEmpty ? "" : 0m.ToString(_format);
                    }
                    else
                    {
                        // Parsing the shortened digit string cannot fail since it came from a
                        // formatted integer, e.g. "293" from 2939 shows 2.93 at scale 100.
                        _value = decimal.Parse(evaluator);
                        // A result of zero can come from a string like "-0" or "0", so the red
                        // colour is cleared here as well.
                        if(_value.Value == 0)
                        {
                            if(ForeColor == Color.Red)
                            {
                                ForeColor = SystemColors.WindowText;
                            }
                            if (AllowEmpty)
                            {
                                Text = "";
                            }
                            else
                            {
                                Text = (_value.Value / _scale).ToString(_format);
                            }
                        }
                        else
                        {
                            Text = (_value.Value / _scale).ToString(_format);
                        }
                    }

                    SelectionLength = 0;
                    SelectionStart = Text.Length;
                }
                e.Handled = true;
            }
            else // Handle num keys input
            {
                if (_value.HasValue)
                {
                    // Digits fill in from the right with the value's sign: 293 then pressing 9
                    // gives 2939, shown as 29.39 at scale 100; -293 gives -2939.
                    _value = _value.Value * 10 + (_value.Value < 0 ? -1 : 1) * decimal.Parse(new String(e.KeyChar, 1));
                }
                else
                {
                    _value = decimal.Parse(new String(e.KeyChar, 1));
                }
                Text = (_value.Value / _scale).ToString(_format);
                SelectionLength = 0;
                SelectionStart = Text.Length;
                e.Handled = true;
            }
            // All branches above set Handled, so the base TextBox never inserts the raw character
            // itself.
            base.OnKeyPress(e);
        }

        /// <summary> Explicitly disallows all key attempts except for allowed keys </summary>
        /// <param name="e">The arguments used for the evented behavior</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt combinations are always suppressed; Ctrl is only let through for C and V, which
            // reach OnKeyPress as the copy and paste control characters.
            if (e.Alt)
            {
                e.SuppressKeyPress = true;
            }
            else if (e.Control)
            {
                if (e.KeyCode != Keys.C && e.KeyCode != Keys.V)
                {
                    e.SuppressKeyPress = true;
                }
            }
            else if (e.Shift) // Only the non-numpad + is allowed with the shift key
            {
                // Shift plus the non-numpad plus key produces '+'; other shifted keys would give
                // symbols that the digit branch would fail to parse.
                if (e.KeyCode != Keys.Oemplus)
                {
                    e.SuppressKeyPress = true;
                }
            }
            else if (!_ALLOWED_KEYS.Contains(e.KeyValue))
            {
                e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary> Ignores any mouse input and focuses on the right side of the control </summary>
        /// <param name="mevent">The arguments used for the evented behavior</param>
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            // Clicking always moves the cursor back to the end, since editing happens only at the
            // right of the number.
            SelectionLength = 0;
            SelectionStart = Text.Length;
            base.OnMouseUp(mevent);
        }
    }
}
